// Stand-in for Dyson Sphere Program's own classes (host), and GameHost: the host's part that the
// example and the tests play (start a game that builds the UI the mod copies, frames, keys, language, clicks).
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIGame : MonoBehaviour
{
    public UIGameMenu gameMenu;
    public UIInserterWindow inserterWindow;
    public UIAssemblerWindow assemblerWindow;

    /// <summary>The game UI's frame; the host runs it once per frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }
}

public class UIGameMenu : MonoBehaviour
{
    public UIButton buttonS;   // the screenshot button
}

public class UIInserterWindow : MonoBehaviour { }

public class UIAssemblerWindow : MonoBehaviour
{
    public Text stateText;
}

public class UIButton : MonoBehaviour
{
    public struct TipSettings
    {
        public string tipTitle;
        public string tipText;
        public int corner;
    }

    public bool highlighted;
    public int data;
    public TipSettings tips;
    public event Action<int> onClick;

    internal void Click() => onClick?.Invoke(data);
}

/// <summary>Writes the game's own text into a Text; the mod strips it from what it copies.</summary>
public class Localizer : MonoBehaviour { }

public class GameMain
{
    public static GameMain instance;
    public static bool isRunning;
    public bool isMenuDemo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void End() => isRunning = false;
}

public struct GameOption
{
    public int languageLCID;
}

public static class DSPGame
{
    public static GameOption globalOption = new GameOption { languageLCID = 1033 };
}

public static class Localization
{
    public static bool Loaded;
    public static int CurrentLanguageLCID = 1033;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void NotifyLanguageChange() { }
}

public static class VFInput
{
    public static bool escape;
    public static void UseEscape() => escape = false;
}

public static class GameHost
{
    /// <summary>Start a game (or the menu demo) on a new game UI; the previous UI is destroyed.</summary>
    public static void StartGame(bool menuDemo = false)
    {
        if (UIRoot.instance != null) UnityEngine.Object.Destroy(UIRoot.instance.gameObject);
        UIRoot.instance = new GameObject("UI Root", typeof(RectTransform), typeof(UIRoot)).GetComponent<UIRoot>();
        var game = UIRoot.instance.uiGame = Add<UIGame>("Game UI", UIRoot.instance.transform);

        game.gameMenu = Add<UIGameMenu>("Game Menu", game.transform);
        var shot = game.gameMenu.buttonS = Add<UIButton>("button-s", game.gameMenu.transform, typeof(Image), typeof(Button), typeof(Localizer));
        ((RectTransform)shot.transform).sizeDelta = new Vector2(40f, 40f);
        ((RectTransform)shot.transform).anchoredPosition = new Vector2(-60f, 80f);
        Add<Image>("icon", shot.transform);

        var windows = Add<RectTransform>("Windows", game.transform);
        game.inserterWindow = Add<UIInserterWindow>("Inserter Window", windows);
        var bg = Add<Image>("panel-bg", game.inserterWindow.transform).transform;
        Add<Text>("title-text", bg, typeof(Localizer)).text = "分拣器";
        Add<Button>("close-btn", bg, typeof(Image));
        Add<Image>("shadow", game.inserterWindow.transform);
        Add<Text>("filter-text", game.inserterWindow.transform);

        game.assemblerWindow = Add<UIAssemblerWindow>("Assembler Window", windows);
        game.assemblerWindow.stateText = Add<Text>("state-text", game.assemblerWindow.transform, typeof(Localizer));

        GameMain.instance = new GameMain { isMenuDemo = menuDemo };
        GameMain.isRunning = true;
        Localization.Loaded = true;
    }

    static T Add<T>(string name, Transform parent, params Type[] more) where T : Component
    {
        var go = new GameObject(name, new[] { typeof(RectTransform), typeof(T) }.Concat(more).ToArray());
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }

    /// <summary>One frame of the game UI; keys count as pressed in that frame only.</summary>
    public static void Frame()
    {
        UIRoot.instance.uiGame._OnUpdate();
        Input.pressed.Clear();
        VFInput.escape = false;
    }

    public static void Press(KeyCode key)
    {
        if (key == KeyCode.Escape) VFInput.escape = true;
        else Input.pressed.Add(key);
        Frame();
    }

    public static void SetLanguage(int lcid)
    {
        Localization.CurrentLanguageLCID = lcid;
        Localization.NotifyLanguageChange();
    }

    /// <summary>A click as the game's event system does it: the Button's onClick, then the UIButton's onClick(data).</summary>
    public static void Click(GameObject target)
    {
        if (!target.activeInHierarchy) return;
        target.GetComponent<Button>()?.onClick.Invoke();
        target.GetComponent<UIButton>()?.Click();
    }
}
