using System;
using UnityEngine;
using UnityEngine.UI;

namespace CatUIPanel.UI
{
    /// <summary>
    /// Builds the panel's widgets. Texts are copied from the game's own so they
    /// carry its font; the rest are plain Unity UI components. Every widget is
    /// placed by its top-left corner, y growing DOWN.
    /// </summary>
    internal static class Widgets
    {
        const float BoxSize = 20f;        // checkbox square
        const float BoxGap = 8f;          // space between the box and its text
        const int TabFontSize = 16;       // as MeasureTabWidth measures it

        /// <summary>Remove every Localizer on <paramref name="go"/> and below it, so the game writes no text back.</summary>
        public static void StripLocalizers(GameObject go)
        {
            foreach (Localizer l in go.transform.GetComponentsInChildren<Localizer>(true))
                UnityEngine.Object.DestroyImmediate(l);
        }

        /// <summary>The body band under panel-bg, <paramref name="top"/> below its top edge; tabs and pages go in it.</summary>
        public static RectTransform CreateBodyHost(Transform panelBg, float top)
        {
            return PlaceTopLeft(new GameObject("cat-body", typeof(RectTransform)).transform, 0f, top, panelBg);
        }

        /// <summary>Parent <paramref name="t"/> and put its top-left corner at (x, y) from the parent's top-left.</summary>
        public static RectTransform PlaceTopLeft(Transform t, float x, float y, Transform parent)
        {
            RectTransform rt = (RectTransform)t;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            return rt;
        }

        /// <summary>A note that wraps within <paramref name="width"/>, as tall as its text.</summary>
        public static Text CreateLabel(Transform parent, string text, float x, float y, float width, int fontSize)
        {
            Text t = CreateText(parent, "cat-label", text, x, y, width, fontSize);
            RefreshLabelHeight(t);
            return t;
        }

        /// <summary>A tab: a "Text" child; <paramref name="onClick"/> runs on click, highlighted marks the chosen one.</summary>
        public static UIButton CreateTabButton(Transform parent, string text, float x, float y, float w, float h, Action onClick)
        {
            return CreateButton(parent, "cat-tab", "Text", text, x, y, w, h, TabFontSize, onClick);
        }

        /// <summary>
        /// A checkbox row: box, tick and a "text" label. Clicks raise
        /// <paramref name="btn"/>.onClick; the tick shows while <paramref name="checkImage"/> is enabled.
        /// Returns the row's height.
        /// </summary>
        public static float CreateCheckbox(Transform parent, string text, float x, float y, int fontSize, float width,
            out UIButton btn, out Image checkImage)
        {
            GameObject row = new GameObject("cat-checkbox", typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButton));
            RectTransform rowRt = PlaceTopLeft(row.transform, x, y, parent);
            rowRt.sizeDelta = new Vector2(width, BoxSize);

            RectTransform box = PlaceTopLeft(new GameObject("box", typeof(RectTransform), typeof(Image)).transform, 0f, 0f, rowRt);
            box.sizeDelta = new Vector2(BoxSize, BoxSize);
            RectTransform tick = PlaceTopLeft(new GameObject("check", typeof(RectTransform), typeof(Image)).transform, 4f, 4f, box);
            tick.sizeDelta = new Vector2(BoxSize - 8f, BoxSize - 8f);
            CreateText(rowRt, "text", text, BoxSize + BoxGap, 0f, width - BoxSize - BoxGap, fontSize);

            btn = row.GetComponent<UIButton>();
            checkImage = tick.GetComponent<Image>();
            RefreshCheckboxRow(rowRt);
            return rowRt.sizeDelta.y;
        }

        /// <summary>A button with a "button-text" child; <paramref name="onClick"/> runs on click.</summary>
        public static UIButton CreateButton(Transform parent, string text, float x, float y, float w, float h, int fontSize, Action onClick)
        {
            return CreateButton(parent, "cat-button", "button-text", text, x, y, w, h, fontSize, onClick);
        }

        /// <summary>Set a label's height to what its current text needs.</summary>
        public static void RefreshLabelHeight(Text label)
        {
            RectTransform rt = (RectTransform)label.transform;
            rt.sizeDelta = new Vector2(rt.sizeDelta.x, label.preferredHeight);
        }

        /// <summary>Re-measure a checkbox row's label; the row is as tall as the box or the label.</summary>
        public static void RefreshCheckboxRow(RectTransform row)
        {
            Text label = row.Find("text").GetComponent<Text>();
            RefreshLabelHeight(label);
            row.sizeDelta = new Vector2(row.sizeDelta.x, Mathf.Max(BoxSize, ((RectTransform)label.transform).sizeDelta.y));
        }

        /// <summary>Height of one stack row.</summary>
        public static float MeasureStackRowHeight(Transform row)
        {
            return ((RectTransform)row).sizeDelta.y;
        }

        static UIButton CreateButton(Transform parent, string name, string textName, string text,
            float x, float y, float w, float h, int fontSize, Action onClick)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(UIButton));
            PlaceTopLeft(go.transform, x, y, parent).sizeDelta = new Vector2(w, h);

            // The text fills the button, so it follows a resized tab.
            RectTransform textRt = (RectTransform)CreateText(go.transform, textName, text, 0f, 0f, 0f, fontSize).transform;
            textRt.anchorMin = Vector2.zero;
            textRt.anchorMax = Vector2.one;
            textRt.sizeDelta = Vector2.zero;

            UIButton btn = go.GetComponent<UIButton>();
            btn.onClick += _ => onClick();
            return btn;
        }

        /// <summary>A Text copied from the game's stateText, so it carries the game's font.</summary>
        static Text CreateText(Transform parent, string name, string text, float x, float y, float width, int fontSize)
        {
            Text t = UnityEngine.Object.Instantiate(UIRoot.instance.uiGame.assemblerWindow.stateText);
            StripLocalizers(t.gameObject);
            t.name = name;
            t.text = text;
            t.fontSize = fontSize;
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            PlaceTopLeft(t.transform, x, y, parent).sizeDelta = new Vector2(width, fontSize);
            return t;
        }
    }
}
