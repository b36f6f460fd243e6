using HarmonyLib;

namespace CatUIPanel;

/// <summary>Harmony patches: per-frame UI update, game end reset, language change refresh. | Harmony 补丁: 每帧 UI 更新、退出游戏复位、切换语言刷新。</summary>
static class Patches
{
    // _OnUpdate is called every frame; the prefix drives the panel window.
    // _OnUpdate 每帧调用; Prefix 里驱动面板窗口。
    [HarmonyPrefix]
    [HarmonyPatch(typeof(UIGame), "_OnUpdate")]
    public static void UIGame_OnUpdate_Prefix()
    {
        // Runs before the original _OnUpdate every frame.
        UI.PanelWindow.OnGameUiUpdate();
    }

    // Reset the state when the game ends.
    // 游戏结束时复位状态。
    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameMain), "End")]
    public static void GameMain_End_Postfix()
    {
        UI.PanelWindow.OnGameEnd();
    }

    // Localization.NotifyLanguageChange -- notice after the user changes the language.
    // L10n.Pick depends on the cached LCID, so texts are refreshed after the switch. | Localization.NotifyLanguageChange —— 用户改语言后的通知。
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Localization), nameof(Localization.NotifyLanguageChange))]
    public static void Localization_NotifyLanguageChange_Postfix()
    {
        // Launcher and panel texts are only re-applied when L10n.Refresh returns true; otherwise
        // the notice is ignored.
        if (!L10n.Refresh())
            return;
        // Catch and log so a failing UI refresh never propagates out of the game's language-change
        // notification.
        try
        {
            UI.LauncherButton.ApplyLanguage();
            UI.PanelWindow.OnLanguageChanged();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Language refresh failed: " + e);
        }
    }
}
