using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CatUIPanel.UI;

/// <summary>Cat icon: drawn procedurally with supersampling. | 小猫图标: 程序化绘制, 超采样抗锯齿。</summary>
internal static class CatIcon
{
    /// <summary>
    /// A 64×64 texture with 4×4 = 16 samples per pixel, so alpha moves in steps of 255/16.
    /// </summary>
    const int Size = 64;
    const int Supersample = 4;

    static Sprite sprite;

    /// <summary>White shape with anti-aliased alpha; created once and cached. | 白色图形, 透明度抗锯齿; 只创建一次并缓存。</summary>
    public static Sprite Get()
    {
        if (sprite != null) return sprite;

        var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.name = "cat-cat-icon";
        tex.filterMode = FilterMode.Bilinear;
        tex.wrapMode = TextureWrapMode.Clamp;

        var pixels = new Color32[Size * Size];
        for (var y = 0; y < Size; y++)
        for (var x = 0; x < Size; x++)
        {
            var covered = 0;
            for (var sy = 0; sy < Supersample; sy++)
            for (var sx = 0; sx < Supersample; sx++)
            {
                // Maps a sample centre to [-1, 1]. For x = 0, sx = 0 this gives (0 + 0.125) / 64 ×
                // 2 − 1 ≈ −0.996. Texture row 0 is the bottom, so positive y is up.
                var fy = (y + (sy + 0.5f) / Supersample) / Size * 2f - 1f;
                var fx = (x + (sx + 0.5f) / Supersample) / Size * 2f - 1f;
                if (Inside(fx, fy)) covered++;
            }
            // Integer division: 16 covered samples give 255, 8 give 2040 / 16 = 127, and none give
            // 0.
            pixels[y * Size + x] = new Color32(0xFF, 0xFF, 0xFF, (byte)(255 * covered / (Supersample * Supersample)));
        }

        tex.SetPixels32(pixels);
        tex.Apply(false, true);   // makeNoLongerReadable frees the CPU copy; the pixels are not read again.
        // Pivot at the centre, 100 pixels per unit.
        sprite = Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = "cat-cat-icon";
        return sprite;
    }

    // Head ellipse plus two triangular ears; eyes and nose are cut out. | 椭圆头 + 两个三角耳; 挖去眼睛和鼻子。
    static bool Inside(float x, float y)
    {
        // Ears rise to y = 0.92, above the head ellipse, which tops out at 0.50.
        var body = Ellipse(x, y, 0f, -0.14f, 0.80f, 0.64f)
                || Triangle(x, y, -0.74f, 0f, -0.62f, 0.92f, -0.12f, 0.45f)
                || Triangle(x,  y, 0.74f, 0f, 0.62f, 0.92f, 0.12f, 0.45f);
        if (!body) return false;

        var eye = Ellipse(x, y, -0.32f, -0.08f, 0.12f, 0.17f) || Ellipse(x, y, 0.32f, -0.08f, 0.12f, 0.17f);
        var nose = Triangle(x, y, -0.09f, -0.31f, 0.09f, -0.31f, 0f, -0.42f);
        return !eye && !nose;
    }

    static bool Ellipse(float x, float y, float cx, float cy, float rx, float ry)
    {
        var dx = (x - cx) / rx;
        var dy = (y - cy) / ry;
        return dx * dx + dy * dy <= 1f;
    }

    static bool Triangle(float x, float y, float ax, float ay, float bx, float by, float cx, float cy)
    {
        // The signs of the three edge cross products agree only inside the triangle, whatever the
        // vertex winding. A zero counts as inside, so edges are covered.
        var d1 = (x - bx) * (ay - by) - (ax - bx) * (y - by);
        var d2 = (x - cx) * (by - cy) - (bx - cx) * (y - cy);
        var d3 = (x - ax) * (cy - ay) - (cx - ax) * (y - ay);
        var neg = d1 < 0 || d2 < 0 || d3 < 0;
        var pos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(neg && pos);
    }
}

/// <summary>Launcher: a copy of the screenshot button with the cat icon, the entry to the cat panel. | 猫猫按钮: 复制截图按钮并换上小猫图标, 作为面板入口。</summary>
internal static class LauncherButton
{
    static GameObject root;
    static RectTransform rect;
    static RectTransform photoRect;   // Screenshot button's RectTransform (size and position reference) | 截图按钮 RectTransform (大小+定位参考)
    /// <summary>
    /// Set after a failed Create, so creation is never retried and the error is logged once instead
    /// of every frame.
    /// </summary>
    static bool failed;

    public static void Update(Action onClick)
    {
        if (failed) return;

        if (root == null)
        {
            try { Create(onClick); }
            catch (Exception e) { failed = true; Plugin.Log.LogError("Failed to create the cat button: " + e); return; }
        }

        // Follow the screenshot button's visibility. | 跟随截图按钮的显隐。
        if (photoRect == null) return;
        if (root.activeSelf != photoRect.gameObject.activeSelf)
            root.SetActive(photoRect.gameObject.activeSelf);

        // Above the screenshot button: three quarters of its scaled height plus the configured gap. | 位于截图按钮上方: 缩放后高度的四分之三再加配置的间距。
        var yDistance = photoRect.rect.height * photoRect.localScale.y * 0.75f + Plugin.LauncherOffsetY.Value;

        rect.anchoredPosition = photoRect.anchoredPosition + new Vector2(
            Plugin.LauncherOffsetX.Value,
            yDistance);
    }

    static void Create(Action onClick)
    {
        var ui = UIRoot.instance;
        var src = ui.uiGame.gameMenu.buttonS;   // The screenshot button is the template | 以截图按钮为模板
        photoRect = (RectTransform)src.transform;
        // worldPositionStays false keeps the template's local position, size and scale under the
        // shared parent.
        root = UnityEngine.Object.Instantiate(src.gameObject, photoRect.parent, false);   // Same parent, local transform kept | 同一父节点, 保留本地变换
        root.name = "cat-ui-harness-launcher";
        rect = (RectTransform)root.transform;

        // Drop the localizers copied from the screenshot button. | 去掉从截图按钮复制来的本地化组件。
        Widgets.StripLocalizers(root);

        // Keep the copy out of the parent's layout. | 不参与父节点布局。
        (root.GetComponent<LayoutElement>() ?? root.AddComponent<LayoutElement>()).ignoreLayout = true;
        var btn = root.GetComponent<Button>();
        // A fresh event replaces every copied listener, persistent ones included, so a click no
        // longer runs the screenshot action.
        btn.onClick = new Button.ButtonClickedEvent();
        // The handler from the first Update is captured; onClick passed on later frames is
        // ignored.
        btn.onClick.AddListener(() => onClick());
        var uiButton = root.GetComponent<UIButton>();
        if (uiButton != null)
        {
            uiButton.highlighted = false;
            ApplyTips(uiButton);
        }

        // Replace the icon | 换图标
        var image = FindIcon(root.transform);
        if (image != null)
        {
            image.sprite = CatIcon.Get();
            // A leftover overrideSprite would be drawn instead of the cat sprite.
            image.overrideSprite = null;
            image.preserveAspect = true;
            image.enabled = true;
        }
        else
        {
            Plugin.Log.LogWarning("Screenshot button has no icon image; the cat button shows without an icon.");
        }

        // Matches the template's visibility on the frame the copy is created.
        root.SetActive(src.gameObject.activeSelf);
    }

    /// <summary>
    /// No-op until the button exists; Create applies the current language on its own.
    /// </summary>
    public static void ApplyLanguage()
    {
        if (root == null)
            return;
        var uiButton = root.GetComponent<UIButton>();
        if (uiButton != null)
            ApplyTips(uiButton);
    }

    static void ApplyTips(UIButton uiButton)
    {
        uiButton.tips.tipTitle = L10n.Pick("猫猫面板(F9)", "Cat Panel (F9)");
        uiButton.tips.tipText = L10n.Pick("一些mod的面板入口", "Entry to some mod panels");
        if (uiButton.tips.corner == 0)
            uiButton.tips.corner = 7;
    }

    /// <summary>
    /// Prefers a child whose name contains "icon" (any case), then the first child Image, then the
    /// root's own Image. Inactive children are included.
    /// </summary>
    static Image FindIcon(Transform t)
    {
        Image firstImage = null;
        foreach (var image in t.GetComponentsInChildren<Image>(true))
        {
            // GetComponentsInChildren also returns the component on t itself.
            if (image.transform == t) continue;                            // Self | 自身的底图
            if (image.gameObject.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
                return image;
            if (firstImage == null)
                firstImage = image;
        }
        return firstImage ?? t.GetComponent<Image>();   // Fall back to the root's own image | 兜底用自身的图
    }
}
