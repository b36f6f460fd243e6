using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using CatUIPanel;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The mod keeps static state and patches the game once per load: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CatUIPanel.Tests;

/// <summary>Each test starts a stand-in game and loads the mod as BepInEx does, then plays frames, keys and clicks.</summary>
public sealed class ModTests : IDisposable
{
    /// <summary>
    /// Not readonly, because the load test destroys it and puts a new manager here, so Dispose
    /// always destroys the one that is current.
    /// </summary>
    GameObject manager = new GameObject("BepInEx_Manager");

    public ModTests()
    {
        // A load takes the language as it is at that moment, so an earlier test that switched to
        // 2052 must not leak into this one.
        Localization.CurrentLanguageLCID = 1033;
        // Pages and Revision are static on UIPanel and outlive each test instance.
        UIPanel.Pages.Clear();
        UIPanel.Revision++;
        // The game comes before the plugin, so the UI that the mod copies from already exists when
        // it loads.
        GameHost.StartGame();
        manager.AddComponent<Plugin>();
    }

    public void Dispose()
    {
        // Ending the game runs through the patched GameMain.End, which closes any open window
        // before the manager and its patches go away.
        GameMain.End();
        UnityEngine.Object.Destroy(manager);   // OnDestroy unpatches
    }

    /// <summary>
    /// Transform.Find gives null when there is no launcher, which the Assert.Null checks rely on.
    /// </summary>
    static Transform Launcher => UIRoot.instance.uiGame.gameMenu.buttonS.transform.parent.Find("cat-ui-harness-launcher");
    static RectTransform Window => (RectTransform)UIRoot.instance.uiGame.inserterWindow.transform.parent.Find("cat-ui-harness-window");
    /// <summary>
    /// Inactive objects are included and the order is the hierarchy's, so index 1 is the second tab
    /// even while its page is hidden.
    /// </summary>
    static RectTransform[] Widgets(string name) => Array.FindAll(Window.GetComponentsInChildren<RectTransform>(true), rt => rt.name == name);
    static string TextOf(Component c) => c.GetComponentInChildren<Text>(true).text;
    static void Click(Component c) => GameHost.Click(c.gameObject);
    /// <summary>
    /// Every call makes a new ConfigFile, so two calls with the same key give separate entries.
    /// </summary>
    static ConfigEntry<bool> Entry(string key) => new ConfigFile("test.cfg", true).Bind("Test", key, false, "");

    /// <summary>Top-left of a widget from the window's top-left (the body sits 56 below panel-bg's top).</summary>
    static (float x, float y) TopLeft(RectTransform rt)
    {
        // y starts at 56 for the body's own offset and goes down the window; the loop stops at
        // cat-body without adding its offset. Example: a row at anchored (150, -10) inside a page
        // at (0, 0) gives (150, 66).
        float x = 0f, y = 56f;
        for (var n = rt; n.name != "cat-body"; n = (RectTransform)n.parent) { x += n.anchoredPosition.x; y -= n.anchoredPosition.y; }
        return (x, y);
    }

    // ---- what the mod does -------------------------------------------------

    [Fact]
    public void Load_BindsTheOffsets_PatchesTheGame_AndUnpatchesOnDestroy()
    {
        // The language is 1033 here, so Pick returns the second text.
        Assert.Equal("Cat", L10n.Pick("猫", "Cat"));
        Assert.Equal(0f, Plugin.LauncherOffsetX.Value);
        Assert.Equal(4f, Plugin.LauncherOffsetY.Value);
        foreach (var method in new[] { AccessTools.Method(typeof(UIGame), "_OnUpdate"), AccessTools.Method(typeof(GameMain), "End"),
                     AccessTools.Method(typeof(Localization), "NotifyLanguageChange") })
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(method).Owners);

        UnityEngine.Object.Destroy(manager);
        // A frame passes after the destroy before the launcher's absence is checked.
        GameHost.Frame();
        Assert.Null(Launcher);

        // A new load takes the language as it is now.
        Localization.CurrentLanguageLCID = 2052;
        manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<Plugin>();
        Assert.Equal("猫", L10n.Pick("猫", "Cat"));
    }

    [Fact]
    public void CatButton_IsACopyOfTheScreenshotButton_AboveIt_WithTheCatIcon()
    {
        GameHost.Frame();
        GameHost.Frame();

        var shot = (RectTransform)UIRoot.instance.uiGame.gameMenu.buttonS.transform;
        // Two frames still leave exactly one launcher, so repeated frames add no copies.
        Assert.Single(Enumerable.Range(0, shot.parent.childCount), i => shot.parent.GetChild(i).name == "cat-ui-harness-launcher");
        var launcher = Launcher;
        Assert.Empty(launcher.transform.GetComponentsInChildren<Localizer>(true));
        Assert.True(launcher.GetComponent<LayoutElement>().ignoreLayout);
        Assert.Equal("Cat Panel (F9)", launcher.GetComponent<UIButton>().tips.tipTitle);
        // The launcher sits 40 × 0.75 + 4 = 34 above the screenshot button: from (-60, 80) it
        // lands at (-60, 114).
        Assert.Equal(shot.anchoredPosition + new Vector2(0f, 40f * 0.75f + 4f), ((RectTransform)launcher.transform).anchoredPosition);
        Assert.Same(UI.CatIcon.Get(), launcher.transform.Find("icon").GetComponent<Image>().sprite);
    }

    [Fact]
    public void Window_OpensAndCloses_ByCatButton_F9_Esc_FrameButton_AndGameEnd()
    {
        UIPanel.RegisterPage("a");
        UIPanel.RegisterPage("b");
        GameHost.Frame();

        Click(Launcher);
        Assert.True(UIPanel.IsOpen);
        // Choosing tab b before closing is what lets the F9 reopen below land on b.
        Click(Widgets("cat-tab")[1]);
        Click(Launcher);
        Assert.False(UIPanel.IsOpen);

        GameHost.Press(KeyCode.F9);
        Assert.True(UIPanel.IsOpen);
        Assert.Equal("b", UIPanel.CurrentPageKey);   // reopens on the last page
        GameHost.Press(KeyCode.F9);
        Assert.False(UIPanel.IsOpen);

        GameHost.Press(KeyCode.F9);
        GameHost.Press(KeyCode.Escape);
        Assert.False(UIPanel.IsOpen);

        GameHost.Press(KeyCode.F9);
        // The close button is the panel-bg child that the window brings over from the inserter
        // window.
        Click(Window.Find("panel-bg/close-btn"));
        Assert.False(UIPanel.IsOpen);

        GameHost.Press(KeyCode.F9);
        GameMain.End();
        Assert.False(UIPanel.IsOpen);
    }

    [Fact]
    public void Pages_ShowATabEach_AndTheChosenPageStackedInsideTheFrame()
    {
        GameHost.Frame();
        Click(Launcher);
        // With no pages registered, the window shows a single note in their place.
        Assert.Equal("No mod has registered a page yet.", TextOf(Widgets("cat-label")[0]));
        Click(Launcher);

        UIPanel.RegisterPage("first", "第一页", "First page, with a long title")
            .AddLabel("one").AddButton("two", () => { }).AddCheckbox(Entry("three"), "three");
        UIPanel.RegisterPage("second").AddLabel("other");
        // Reopening after the registrations shows the new tabs and pages.
        Click(Launcher);

        var tabs = Widgets("cat-tab");
        Assert.Equal(new[] { "First page, with a long title", "second" }, tabs.Select(TextOf));
        // Every tab takes one shared width, wide enough for the longest title.
        Assert.All(tabs, t => Assert.Equal(tabs[0].sizeDelta.x, t.sizeDelta.x));
        Assert.True(tabs[0].sizeDelta.x >= tabs[0].GetComponentInChildren<Text>(true).preferredWidth);
        Assert.True(tabs[0].GetComponent<UIButton>().highlighted);

        var rows = Window.Find("panel-bg/cat-body/page-first");
        var items = Enumerable.Range(0, rows.childCount).Select(i => (RectTransform)rows.GetChild(i)).ToArray();
        Assert.Equal(new[] { "one", "two", "three" }, items.Select(TextOf));
        for (int i = 0; i < items.Length; i++)
        {
            var (x, y) = TopLeft(items[i]);
            // Each row lies right of the tabs, inside the window, and starts no higher than the
            // previous row's bottom, so rows never overlap.
            Assert.True(x > TopLeft(tabs[0]).x + tabs[0].sizeDelta.x);
            Assert.True(x + items[i].sizeDelta.x <= Window.sizeDelta.x && y + items[i].sizeDelta.y <= Window.sizeDelta.y);
            if (i > 0) Assert.True(y >= TopLeft(items[i - 1]).y + items[i - 1].sizeDelta.y);
        }

        Click(tabs[1]);
        Assert.Equal("second", UIPanel.CurrentPageKey);
        Assert.False(rows.gameObject.activeSelf);
        Assert.True(Window.Find("panel-bg/cat-body/page-second").gameObject.activeSelf);
        Assert.True(tabs[1].GetComponent<UIButton>().highlighted);
        Assert.False(tabs[0].GetComponent<UIButton>().highlighted);
    }

    [Fact]
    public void Checkbox_FlipsItsEntry_AndItsTickFollowsTheEntry()
    {
        var entry = Entry("flag");
        UIPanel.RegisterPage("p").AddCheckbox(entry, "开关", "A switch whose label is long enough to wrap onto a second line");
        UIPanel.OpenPage("p");
        GameHost.Frame();
        var row = Widgets("cat-checkbox")[0];
        var tick = row.Find("box/check").GetComponent<Image>();
        // The label wraps onto two lines, so the row is taller than the 20-unit box and takes the
        // label's height.
        Assert.Equal(row.Find("text").GetComponent<Text>().preferredHeight, row.sizeDelta.y);   // the row fits its label
        Assert.False(tick.enabled);

        Click(row);
        Assert.True(entry.Value);
        // The tick follows on the next frame, not in the click itself.
        GameHost.Frame();
        Assert.True(tick.enabled);

        // Setting the entry directly still moves the tick, since the tick is read from the entry
        // each frame.
        entry.Value = false;   // changed elsewhere
        GameHost.Frame();
        Assert.False(tick.enabled);
    }

    [Fact]
    public void ButtonAndLabel_RunTheHandler_AndTheNoteWrapsInTheContentWidth()
    {
        int clicks = 0;
        UIPanel.RegisterPage("p").AddButton("Go", () => clicks++).AddButton("Narrow", () => { }, 80f)
            .AddLabel("A note long enough that it cannot stay on one line inside the content width of the window.").AddLabel("Short");
        UIPanel.OpenPage("p");
        GameHost.Frame();

        var buttons = Widgets("cat-button");
        Click(buttons[0]);
        Assert.Equal(1, clicks);
        Assert.Equal(80f, buttons[1].sizeDelta.x);
        var labels = Widgets("cat-label");
        // A label given no width fills the content width, the same width a button gets by default.
        Assert.Equal(buttons[0].sizeDelta.x, labels[0].sizeDelta.x);   // width 0 = the content width
        Assert.True(labels[0].sizeDelta.y > labels[1].sizeDelta.y);
    }

    [Fact]
    public void PageCalls_OpenOnTheNextFrameOnThatPage_AndClose()
    {
        UIPanel.RegisterPage("a");
        UIPanel.RegisterPage("b");

        UIPanel.OpenPage("b");
        // OpenPage only asks; the window opens on the next frame.
        Assert.False(UIPanel.IsOpen);
        GameHost.Frame();
        Assert.True(UIPanel.IsOpen);
        Assert.Equal("b", UIPanel.CurrentPageKey);

        UIPanel.OpenPage("a");
        GameHost.Frame();
        Assert.Equal("a", UIPanel.CurrentPageKey);

        // Close takes effect at once, with no frame between.
        UIPanel.Close();
        Assert.False(UIPanel.IsOpen);
    }

    [Fact]
    public void Language_SwitchesEveryTextInPlace_AndRefitsTabsAndFrame()
    {
        UIPanel.RegisterPage("p", "一个很长很长很长的中文标题", "Cat").AddLabel("说明", "Note");
        GameHost.Frame();
        Click(Launcher);
        var title = Window.Find("panel-bg/title-text").GetComponent<Text>();
        var tab = Widgets("cat-tab")[0];
        float tabWidth = tab.sizeDelta.x, frameWidth = Window.sizeDelta.x;

        // No frame follows, so every text and size must change within the language notification
        // itself.
        GameHost.SetLanguage(2052);

        Assert.Equal("猫猫面板(F9)", Launcher.GetComponent<UIButton>().tips.tipTitle);
        Assert.Equal("猫猫面板(F9)", title.text);
        Assert.Equal("一个很长很长很长的中文标题", TextOf(tab));
        Assert.Equal("说明", TextOf(Widgets("cat-label")[0]));
        // The long Chinese title needs a wider tab, and the frame grows to fit it.
        Assert.True(tab.sizeDelta.x > tabWidth);
        Assert.True(Window.sizeDelta.x > frameWidth);
    }

    // ---- the rules it rests on ---------------------------------------------

    [Fact]
    public void Api_RejectsAnEmptyKeyAndNulls_AndGivesTheSamePageForAKey()
    {
        Assert.Throws<ArgumentException>(() => UIPanel.RegisterPage(""));
        var page = UIPanel.RegisterPage("k", "甲", "A");
        Assert.Same(page, UIPanel.RegisterPage("k"));
        // Null checks happen when the item is added, not when the page is built.
        Assert.Throws<ArgumentNullException>(() => page.AddCheckbox(null, "x"));
        Assert.Throws<ArgumentNullException>(() => page.AddButton("x", null));
    }

    [Fact]
    public void Pick_ChoosesChineseOnlyFor2052_AndFallsBackToTheOtherText()
    {
        Assert.Equal("Cat", L10n.Pick("猫", "Cat"));
        GameHost.SetLanguage(2052);
        Assert.Equal("猫", L10n.Pick("猫", "Cat"));
        // An empty or null text falls back to the other one, in either language.
        Assert.Equal("Cat", L10n.Pick("", "Cat"));
        Assert.Equal("猫", L10n.Pick("猫", null));
    }

    [Fact]
    public void OpenPage_WithAnUnknownKey_ShowsTheFirstPage_AndWarns()
    {
        UIPanel.RegisterPage("a");
        UIPanel.RegisterPage("b");
        var log = new StringWriter();
        var console = Console.Out;
        // The mod's logger writes to the console, so the output is caught here and restored in the
        // finally block.
        Console.SetOut(log);
        try { UIPanel.OpenPage("nope"); GameHost.Frame(); }
        finally { Console.SetOut(console); }

        Assert.Equal("a", UIPanel.CurrentPageKey);
        Assert.Contains("Warning", log.ToString());
        Assert.Contains("\"nope\"", log.ToString());
    }

    [Fact]
    public void TogglePage_ClosesTheOpenPage_AndOpensAnother()
    {
        UIPanel.RegisterPage("a");
        UIPanel.RegisterPage("b");
        UIPanel.OpenPage("a");
        GameHost.Frame();

        UIPanel.TogglePage("b");
        GameHost.Frame();
        Assert.True(UIPanel.IsOpen);
        Assert.Equal("b", UIPanel.CurrentPageKey);
        UIPanel.TogglePage("b");
        // Toggling the page that is open closes it at once.
        Assert.False(UIPanel.IsOpen);
    }

    [Fact]
    public void NoLauncherAndNoWindow_OutsideARunningGame_OrInTheMenuDemo_WhoseEndIsIgnored()
    {
        UIPanel.RegisterPage("a");
        // Outside a running game the open request stays pending rather than being dropped.
        GameMain.End();
        UIPanel.OpenPage("a");
        GameHost.Frame();
        Assert.Null(Launcher);
        Assert.False(UIPanel.IsOpen);

        GameHost.StartGame(menuDemo: true);
        GameHost.Frame();
        Assert.Null(Launcher);
        Assert.False(UIPanel.IsOpen);

        // The demo's end is ignored, so the pending request survives into the next real game and
        // opens there.
        GameMain.End();   // the demo's end keeps the request
        GameHost.StartGame();
        GameHost.Frame();
        Assert.True(UIPanel.IsOpen);
    }

    [Fact]
    public void Launcher_FollowsTheScreenshotButtonsVisibility_ScaleAndOffsets()
    {
        Plugin.LauncherOffsetX.Value = 10f;
        Plugin.LauncherOffsetY.Value = 6f;
        var shot = (RectTransform)UIRoot.instance.uiGame.gameMenu.buttonS.transform;
        shot.localScale = new Vector3(2f, 2f, 1f);
        GameHost.Frame();
        // At scale 2 the lift is 40 × 2 × 0.75 + 6 = 66, with x moved by 10: from (-60, 80) it
        // gives (-50, 146).
        Assert.Equal(shot.anchoredPosition + new Vector2(10f, 40f * 2f * 0.75f + 6f), ((RectTransform)Launcher.transform).anchoredPosition);

        shot.gameObject.SetActive(false);
        GameHost.Frame();
        // Hiding the screenshot button hides the launcher on the next frame, and showing it brings
        // the launcher back.
        Assert.False(Launcher.gameObject.activeSelf);
        shot.gameObject.SetActive(true);
        GameHost.Frame();
        Assert.True(Launcher.gameObject.activeSelf);
    }

    [Fact]
    public void Rebuild_AfterANewItem_KeepsTheWindowsPosition()
    {
        var page = UIPanel.RegisterPage("a").AddLabel("one");
        UIPanel.OpenPage("a");
        GameHost.Frame();
        var old = Window;
        // The window is moved by hand to check that the rebuild carries the position over.
        old.anchoredPosition = new Vector2(120f, -40f);

        page.AddLabel("two");
        // Opening again after a new item rebuilds the window from scratch.
        UIPanel.OpenPage("a");
        GameHost.Frame();
        // Unity's == null is true for a destroyed object even though the reference is still held.
        Assert.True(old == null);   // destroyed
        Assert.Equal(new[] { "one", "two" }, Widgets("cat-label").Select(TextOf));
        Assert.Equal(new Vector2(120f, -40f), Window.anchoredPosition);
    }

    [Fact]
    public void Esc_IsConsumedOnlyWhenItClosesTheWindow()
    {
        UIPanel.RegisterPage("a");
        UIPanel.OpenPage("a");
        GameHost.Frame();

        // _OnUpdate is called directly, because GameHost.Frame resets escape after the update and
        // would hide whether the mod consumed it.
        VFInput.escape = true;
        UIRoot.instance.uiGame._OnUpdate();
        Assert.False(UIPanel.IsOpen);
        Assert.False(VFInput.escape);

        VFInput.escape = true;
        UIRoot.instance.uiGame._OnUpdate();
        // With no window open the mod leaves Esc set for the game, and it is cleared afterwards so
        // no press is left over.
        Assert.True(VFInput.escape);   // left to the game
        VFInput.escape = false;
    }

    [Fact]
    public void CatIcon_CoversTheHeadAndEars_AndLeavesEyesAndCornersClear()
    {
        GameHost.Frame();
        var pixels = Launcher.transform.Find("icon").GetComponent<Image>().sprite.texture.GetPixels32();
        // The texture is 64 pixels wide and GetPixels32 lists rows from the bottom, so y counts up
        // from the bottom edge.
        int Alpha(int x, int y) => pixels[y * 64 + x].a;

        Assert.Equal(255, Alpha(16, 48));   // left ear, outside the head
        Assert.Equal(255, Alpha(32, 38));   // head
        Assert.Equal(0, Alpha(21, 29));     // left eye
        Assert.Equal(0, Alpha(0, 0));       // corner
    }
}
