// Plays the host on the stand-ins of ../stubs: starts a game, loads the mod as BepInEx does,
// fills a page as another mod would, then plays frames and clicks and prints what the window shows.
using System;
using BepInEx.Configuration;
using CatUIPanel;
using UnityEngine;
using UnityEngine.UI;

GameHost.StartGame();
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

// Another mod's part. | 另一个 mod 的部分。
var enabled = new ConfigFile("example.cfg", true).Bind("General", "Enabled", false, "Example switch");
UIPanel.RegisterPage("example", "示例", "Example")
    .AddCheckbox(enabled, "启用示例", "Enable the example")
    .AddButton("打个招呼", "Say hello", () => Console.WriteLine("> the button says hello"))
    .AddLabel("这是一条说明, 太长时会在内容宽度内换行。", "This is a note; when it runs longer than the content width it wraps onto the next line.");
UIPanel.RegisterPage("other", "其他", "Other").AddLabel("另一页。", "Another page.");

var menu = UIRoot.instance.uiGame.gameMenu.buttonS.transform.parent;
GameHost.Frame();
GameHost.Click(menu.Find("cat-ui-harness-launcher").gameObject);
GameHost.Frame();
Show("after a click on the cat button");

GameHost.Click(Widget("cat-checkbox").gameObject);
GameHost.Frame();
Console.WriteLine($"checkbox clicked: Enabled = {enabled.Value}, tick shown = {Widget("check").GetComponent<Image>().enabled}");
GameHost.Click(Widget("cat-button").gameObject);

GameHost.Click(Widget("cat-tab", 1).gameObject);
GameHost.Frame();
Show("after a click on the second tab");

GameHost.SetLanguage(2052);
GameHost.Frame();
Show("after switching the game to Chinese");

GameHost.Press(KeyCode.Escape);
Console.WriteLine($"Esc pressed: UIPanel.IsOpen = {UIPanel.IsOpen}");

static Transform Window() => UIRoot.instance.uiGame.inserterWindow.transform.parent.Find("cat-ui-harness-window");

static RectTransform Widget(string name, int index = 0)
    => Array.FindAll(Window().GetComponentsInChildren<RectTransform>(true), rt => rt.name == name)[index];

// Each widget under the window: name, shown or hidden, top-left in the body, size and text.
static void Show(string when)
{
    var window = (RectTransform)Window();
    Console.WriteLine($"-- {when}: open = {UIPanel.IsOpen}, page = {UIPanel.CurrentPageKey}, window {window.sizeDelta}");
    Console.WriteLine($"   title: {window.Find("panel-bg/title-text").GetComponent<Text>().text}");
    var body = window.Find("panel-bg/cat-body");
    foreach (var rt in body.GetComponentsInChildren<RectTransform>(true))
    {
        if (!rt.name.StartsWith("cat-") || rt == body) continue;
        float x = 0f, y = 0f;
        for (var n = rt; n != body; n = (RectTransform)n.parent) { x += n.anchoredPosition.x; y -= n.anchoredPosition.y; }
        var shown = rt.gameObject.activeInHierarchy ? "shown " : "hidden";
        Console.WriteLine($"   {rt.name,-12} {shown} at ({x}, {y}) size {rt.sizeDelta}: {rt.GetComponentInChildren<Text>(true)?.text}");
    }
}
