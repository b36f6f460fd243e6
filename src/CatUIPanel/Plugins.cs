using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CatUIPanel;

[BepInPlugin(Guid, "CatUIPanel", Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "com.cat.dsp.catuipanel";
    public const string Version = "0.0.1";

    internal static ManualLogSource Log;

    internal static ConfigEntry<float> LauncherOffsetX;
    internal static ConfigEntry<float> LauncherOffsetY;

    /// <summary>
    /// One Harmony instance keyed by the plugin Guid; UnpatchSelf removes only the patches
    /// registered under that id.
    /// </summary>
    static readonly Harmony harmony = new Harmony(Guid);

    void Awake()
    {
        Log = Logger;

        // Position of the cat button relative to the screenshot button. | 小猫按钮相对截图按钮的位置。
        LauncherOffsetX = Config.Bind("Launcher", "OffsetX", 0f,
            "Horizontal offset of the cat button relative to the screenshot button. | 小猫按钮相对截图按钮的水平偏移。");
        // The launcher sits at 0.75 × scaled screenshot-button height plus this gap; with height
        // 40 and scale 1 the default gives 34.
        LauncherOffsetY = Config.Bind("Launcher", "OffsetY", 4f,
            "Gap between the cat button and the screenshot button below it. | 小猫按钮与下方截图按钮的间距。");

        harmony.PatchAll(typeof(Patches));
        L10n.Refresh();   // Take a language snapshot after patching. | patch 部署后顺手拍一下语言快照。
    }

    void OnDestroy()
    {
        // Only unpatch; the state is cleaned up by the GameMain.End hook. | 只卸 patch; 状态由 GameMain.End 钩子收拾。
        harmony.UnpatchSelf();
    }
}

/// <summary>
/// Extension entry API for other mods.
///
/// Steps:
///  1) <c>RegisterPage(key, "中文", "English")</c> registers a page
///     (registering the same key again returns the existing page)
///  2) <c>AddCheckbox(ConfigEntry&lt;bool&gt;, "中文", "English")</c> adds a switch bound to the config entry,
///     <c>AddButton(label, handler)</c> adds a button,
///     <c>AddLabel(text)</c> adds a one-line note
///  3) <c>OpenPage(key)</c> opens the page (switching from any other open page);
///     <c>TogglePage(key)</c> closes it if it is the page already open, otherwise opens it.
///
/// Language: the add* methods take Chinese and English texts; the panel picks one by the game language
/// via <c>L10n.Pick</c>, and refreshes when the language changes.
///
/// Each mod uses its own fixed key. Every item change increments <c>UIPanel.Revision</c> so the panel
/// rebuilds its layout.
/// 语言: add* 方法都吃中文+英文两份文本; 面板按游戏语言通过 <c>L10n.Pick</c> 选一个, 切语言时刷新。
///
/// 各 mod 使用自己固定的键。 任何项变更都会 <c>UIPanel.Revision</c> 加一, 通知面板重新布局。
/// </summary>
public static class UIPanel
{
    public const string Guid = Plugin.Guid;
    public const int ApiVersion = 3;

    /// <summary>Version number of the page items; increments on every change so the panel rebuilds. | 页面项的版本号; 每次变更加一, 通知面板重排。</summary>
    internal static int Revision;

    /// <summary>
    /// Kept in registration order. Tabs follow this order, and an unknown key falls back to the
    /// first entry.
    /// </summary>
    internal static readonly List<Page> Pages = new List<Page>();

    public static Page RegisterPage(string key, string titleZh, string titleEn)
    {
        // A null or empty key is rejected, so every stored page has a key that FindPage can match.
        if (string.IsNullOrEmpty(key)) throw new ArgumentException("Page key must not be empty", nameof(key));
        var existing = FindPage(key);
        // A repeated key returns the first page. Titles passed later are ignored and Revision is
        // not bumped.
        if (existing != null) return existing;   // Registered again: no new page | 重复登记, 不再新建
        var page = new Page(key, titleZh, titleEn);
        Pages.Add(page);
        Revision++;
        return page;
    }

    /// <summary>Single-string overload: the key is used as both titles. | 单串重载: 键本身作为标题。</summary>
    public static Page RegisterPage(string key) => RegisterPage(key, key, key);

    /// <summary>Open the specified page, switching from any other open page. | 打开指定页面, 已开别的页时直接切换。</summary>
    public static void OpenPage(string key) => UI.PanelWindow.RequestOpen(key);

    /// <summary>Close if this page is already open, otherwise open it. | 同页已开则关闭, 否则打开。</summary>
    public static void TogglePage(string key)
    {
        // Closing happens at once. Opening, including switching from another open page, waits for
        // the next frame.
        if (IsOpen && CurrentPageKey == key) Close();
        else OpenPage(key);
    }

    /// <summary>
    /// Takes effect immediately, unlike OpenPage.
    /// </summary>
    public static void Close() => UI.PanelWindow.Close();

    public static bool IsOpen => UI.PanelWindow.IsOpen;
    public static string CurrentPageKey => UI.PanelWindow.CurrentPageKey;

    internal static Page FindPage(string key)
    {
        // Uses ordinal, case-sensitive string equality; a linear scan over the registered pages.
        foreach (var p in Pages) if (p.Key == key) return p;
        return null;
    }
}

// ---------------------------------------------------------------------------
// Page data (core model for softly dependent UIPanel)
// 数据 (UIPanel 软依赖的核心模型)
// ---------------------------------------------------------------------------

public sealed class Page
{
    internal readonly string TitleZh;
    internal readonly string TitleEn;
    public string Key { get; }
    internal string Title => L10n.Pick(TitleZh, TitleEn);
    internal readonly List<PageItem> Items = new List<PageItem>();

    internal Page(string key, string titleZh, string titleEn)
    {
        Key = key;
        // A null Chinese title falls back to the key, but an empty one is kept as it is.
        TitleZh = titleZh ?? key;
        // An English title that is null or empty falls back to TitleZh. RegisterPage("k", null,
        // "") gives "k" for both.
        TitleEn = string.IsNullOrEmpty(titleEn) ? TitleZh : titleEn;
    }

    /// <summary>Switch bound to a bool ConfigEntry. <paramref name="labelZh"/> is Chinese, <paramref name="labelEn"/> is English. | bool ConfigEntry 开关。 <paramref name="labelZh"/> 是中文, <paramref name="labelEn"/> 是英文。</summary>
    public Page AddCheckbox(ConfigEntry<bool> entry, string labelZh, string labelEn)
    {
        // Checked here so a checkbox item is never created without an entry to read and flip.
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        return Add(new CheckboxItem(entry, labelZh, labelEn));
    }

    /// <summary>Single-string overload: the same label for both languages. | 单串重载: 两种语言用同一标签。</summary>
    public Page AddCheckbox(ConfigEntry<bool> entry, string label) => AddCheckbox(entry, label, label);

    /// <summary>Button item that calls <paramref name="onClick"/>. | 按钮项, 点击时调用 <paramref name="onClick"/>。</summary>
    public Page AddButton(string labelZh, string labelEn, Action onClick)
        => AddButton(labelZh, labelEn, onClick, 0f);
    /// <summary>
    /// Width 0 means the button takes the content width.
    /// </summary>
    public Page AddButton(string label, Action onClick) => AddButton(label, label, onClick, 0f);
    public Page AddButton(string labelZh, string labelEn, Action onClick, float width)
    {
        // Rejected at add time, so ButtonItem.OnClick is never null when clicked.
        if (onClick == null) throw new ArgumentNullException(nameof(onClick));
        return Add(new ButtonItem(labelZh, labelEn, onClick, width));
    }
    public Page AddButton(string label, Action onClick, float width) => AddButton(label, label, onClick, width);

    /// <summary>One-line note. | 单行注释。</summary>
    public Page AddLabel(string textZh, string textEn) => Add(new LabelItem(textZh, textEn));
    public Page AddLabel(string text) => AddLabel(text, text);

    /// <summary>
    /// Every add bumps Revision so the panel rebuilds. Returning this lets calls chain on the page.
    /// </summary>
    Page Add(PageItem item)
    {
        Items.Add(item);
        UIPanel.Revision++;
        return this;
    }
}

internal abstract class PageItem
{
    public readonly string TextZh;
    public readonly string TextEn;
    public string Text => L10n.Pick(TextZh, TextEn);
    /// <summary>
    /// TextZh is never null and TextEn falls back to it, so Text returns "" only when both inputs
    /// are empty.
    /// </summary>
    protected PageItem(string zh, string en) { TextZh = zh ?? ""; TextEn = string.IsNullOrEmpty(en) ? TextZh : en; }
}

internal sealed class CheckboxItem : PageItem
{
    public readonly ConfigEntry<bool> Entry;
    public CheckboxItem(ConfigEntry<bool> entry, string labelZh, string labelEn)
        : base(labelZh, labelEn) { Entry = entry; }
}

internal sealed class ButtonItem : PageItem
{
    public readonly Action OnClick;
    public readonly float Width;   // 0 = Auto width | 0 = 自宽
    public ButtonItem(string labelZh, string labelEn, Action onClick, float width)
        : base(labelZh, labelEn) { OnClick = onClick; Width = width; }
}

internal sealed class LabelItem : PageItem
{
    public LabelItem(string textZh, string textEn) : base(textZh, textEn) { }
}
