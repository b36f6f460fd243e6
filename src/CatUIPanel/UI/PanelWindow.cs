using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CatUIPanel.UI
{
    /// <summary>Builds and runs the window that shows registered pages.</summary>
    internal static class PanelWindow
    {
        // Geometry, in the vanilla panel's own coordinates (x grows right,
        // y grows DOWN from the panel's internal top edge, so stack rows are
        // placed at anchoredPosition.y = -rowTop).
        const float TitleBand = 48f;      // height of the "任务列表(F2)" band at the panel's top
        const float SidePad = 20f;        // space between the tab column and the content
        const float OuterMargin = 30f;     // panel bg padding past the body content
        const float TabWidth = 105f;      // minimum tab button width
        const float TabHeight = 27f;
        const float TabSpacing = 4f;
        const float TabLeft = 8f;         // local x of the tab column within the body
        const float ContentMinWidth = 460f;
        const float RowSpacing = 12f;     // vertical gap between stack rows
        const float ButtonHeight = 30f;
        const float TabLabelPad = 24f;    // padding added to a measured tab label width
        const int BodyFontSize = 15;      // checkbox / label body text
        const int ButtonFontSize = 14;    // plain button text

        static GameObject window;
        static RectTransform windowRect;
        static RectTransform bodyHost;
        static Transform panelBgTransform;

        // ---- language swap -------------------------------------------------
        // Every modder string goes through BindText so a language change can
        // simply write the pick back into the live Text, no rebuild needed.
        sealed class PageView
        {
            public Page Page;
            public UIButton Tab;
            public GameObject Panel;
            public float ContentLeft;       // X of the stack column within this page's parent
            public readonly List<(CheckboxItem item, Image check)> Checkboxes =
                new List<(CheckboxItem, Image)>();
        }
        static readonly List<PageView> views = new List<PageView>();
        /// <summary>
        /// -1 never equals a real revision, so the first open always builds.
        /// </summary>
        static int builtRevision = -1;

        /// <summary>Key of the page currently shown (persists across reopen).</summary>
        public static string CurrentPageKey { get; private set; }

        struct LangText       { public Text Label; public string Zh, En; }
        static readonly List<LangText> langTexts = new List<LangText>();

        static void BindText(Text label, string zh, string en)
        {
            // A missing Text is neither set nor remembered, so later language swaps skip it too.
            if (label == null) return;
            label.text = L10n.Pick(zh, en);
            langTexts.Add(new LangText { Label = label, Zh = zh, En = en });
        }

        public static bool IsOpen
        {
            get { return window != null && window.activeSelf; }
        }

        static bool InGame
        {
            get
            {
                return GameMain.instance != null && GameMain.isRunning
                    && !GameMain.instance.isMenuDemo
                    && UIRoot.instance != null && UIRoot.instance.uiGame != null;
            }
        }

        /// <summary>Ask for the window to open on page <paramref name="key"/>; applied on the next game UI frame.</summary>
        public static void RequestOpen(string key)
        {
            pendingPage = key;
            pending = true;
        }
        static string pendingPage;
        static bool pending;

        public static void Close()
        {
            // Also cancels a request not yet applied, so a close in the same frame wins over an
            // earlier RequestOpen.
            pending = false;
            if (window != null) window.SetActive(false);
        }

        // ---- frame update --------------------------------------------------

        public static void OnLanguageChanged()
        {
            // Nothing is bound until the first build, so there is nothing to rewrite or refit.
            if (langTexts.Count == 0) return;            // built lazily, not yet open
            for (int i = 0; i < langTexts.Count; i++)
            {
                LangText e = langTexts[i];
                // Unity's null check skips labels whose objects have been destroyed.
                if (e.Label != null) e.Label.text = L10n.Pick(e.Zh, e.En);
            }
            FitTabColumn();
            if (IsOpen) RefitFrameToContent();
        }

        /// <summary>
        /// Fit the tab column to its widest tab label, measured from the
        /// current language's titles, and shift every page right so it starts
        /// past the column.
        /// </summary>
        static void FitTabColumn()
        {
            if (views.Count == 0) return;
            float tabWidth = TabWidth;
            foreach (PageView v in views)
            {
                string text = v.Page != null ? L10n.Pick(v.Page.TitleZh, v.Page.TitleEn) : "";
                // Never narrower than TabWidth. Example: a label measuring 120 gives 120 + 24 =
                // 144, wider than the minimum 105.
                tabWidth = Mathf.Max(tabWidth, MeasureTabWidth(text) + TabLabelPad);
            }
            // With the minimum tab width this is 8 + 105 + 20 = 133.
            float left = TabLeft + tabWidth + SidePad;
            foreach (PageView v in views)
            {
                if (v.Tab != null)
                {
                    RectTransform tabRt = v.Tab.transform as RectTransform;
                    if (tabRt != null) tabRt.sizeDelta = new Vector2(tabWidth, TabHeight);
                }
                if (v.Panel != null)
                {
                    RectTransform panelRt = v.Panel.transform as RectTransform;
                    if (panelRt != null)
                    {
                        Vector2 pos = panelRt.anchoredPosition;
                        pos.x = left;
                        panelRt.anchoredPosition = pos;
                    }
                }
            }
        }

        /// <summary>Close the window when a real game ends (the menu demo is ignored).</summary>
        public static void OnGameEnd()
        {
            if (GameMain.instance != null && GameMain.instance.isMenuDemo) return;
            Close();
        }

        public static void OnGameUiUpdate()
        {
            if (!InGame) return;

            LauncherButton.Update(ToggleFromLauncher);
            if (Input.GetKeyDown(KeyCode.F9)) ToggleFromLauncher();   // the hotkey the title names

            // Requests are applied only while InGame holds, so one made outside a game waits until
            // the game UI is running.
            if (pending)
            {
                pending = false;
                Open(pendingPage);
            }

            if (!IsOpen) return;

            // Esc is handled only while the window is open, so it never steals Esc from the game
            // otherwise.
            if (VFInput.escape)
            {
                VFInput.UseEscape();      // let the game treat this Esc as consumed
                Close();
                return;
            }

            SyncCheckboxes();
        }

        static void ToggleFromLauncher()
        {
            // Reopens on the last shown page; a null key falls back to the first page.
            if (IsOpen) Close(); else Open(CurrentPageKey);
        }

        // ---- opening -------------------------------------------------------

        /// <summary>Open the window on page <paramref name="key"/> (or its first page).</summary>
        static void Open(string key)
        {
            // Any change to the registered pages bumps UIPanel.Revision, so the next open rebuilds
            // from scratch instead of patching the old window.
            if (window == null || builtRevision != UIPanel.Revision) Rebuild();
            if (window == null) return;

            // A null or unknown key falls back to the first page; with no pages at all current is
            // null and no page is shown.
            PageView current = views.Find(v => v.Page.Key == key) ?? (views.Count > 0 ? views[0] : null);
            // Warns only when a specific key was asked for and was not found.
            if (key != null && current != null && current.Page.Key != key)
                Plugin.Log.LogWarning("OpenPage: no page \"" + key + "\", showing \"" + current.Page.Key + "\" instead.");

            ShowPage(current);

            window.SetActive(true);
            // Moved last among its siblings so it draws over the game's other windows.
            window.transform.SetAsLastSibling();
            RefitFrameToContent();
            SyncCheckboxes();
        }

        /// <summary>Select a page: show its body, highlight its tab.</summary>
        static void ShowPage(PageView current)
        {
            // With no page, CurrentPageKey becomes null and every page stays hidden.
            CurrentPageKey = current != null ? current.Page.Key : null;
            foreach (PageView v in views)
            {
                bool isActive = v == current;
                // Assumes every view has both a panel and a tab, which Build always sets.
                v.Panel.SetActive(isActive);
                v.Tab.highlighted = isActive;
            }
        }

        static void SyncCheckboxes()
        {
            foreach (PageView v in views)
            {
                if (!v.Panel.activeSelf) continue;
                // Writes only on change, so the per-frame sync leaves unchanged images alone.
                foreach (var (item, check) in v.Checkboxes)
                    if (check != null && check.enabled != item.Entry.Value)
                        check.enabled = item.Entry.Value;
            }
        }

        // ---- construction --------------------------------------------------

        /// <summary>
        /// Destroy and rebuild the window, keeping its position. A failed build
        /// is logged and leaves no window behind.
        /// </summary>
        static void Rebuild()
        {
            // Read before destroying so a rebuild keeps the window where the player dragged it; on
            // the first build this is zero, which is the screen centre given the anchors set in
            // Build.
            Vector2 keptPos = windowRect != null ? windowRect.anchoredPosition : Vector2.zero;
            if (window != null) UnityEngine.Object.Destroy(window);
            window = null;
            views.Clear();
            langTexts.Clear();
            try
            {
                Build();
                windowRect.anchoredPosition = keptPos;
                builtRevision = UIPanel.Revision;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Failed to build the panel window: " + ex);
                if (window != null) UnityEngine.Object.Destroy(window);
                window = null;
                views.Clear();
                langTexts.Clear();
            }
        }

        static void Build()
        {
            GameObject tpl = UIRoot.instance.uiGame.inserterWindow.gameObject;

            // Clone under an inactive holder so the copy stays asleep while
            // its inserter-window component is stripped.
            GameObject holder = new GameObject("cat-holder");
            holder.SetActive(false);
            window = UnityEngine.Object.Instantiate(tpl, holder.transform, false);
            // DestroyImmediate is used so the inserter-window component is gone before the clone
            // is ever activated; a deferred Destroy would leave it attached when the window is
            // reparented and shown.
            UnityEngine.Object.DestroyImmediate(window.GetComponent<UIInserterWindow>());

            NestPanelBgOnRoot(window.transform);

            // Keep only the shared frame cosmetics (panel-bg, shadow);
            // destroy every other child.
            for (int i = window.transform.childCount - 1; i >= 0; i--)
            {
                GameObject child = window.transform.GetChild(i).gameObject;
                if (child.name != "panel-bg" && child.name != "shadow")
                    UnityEngine.Object.DestroyImmediate(child);
            }

            window.name = "cat-ui-harness-window";
            // Park under the template's normal parent so the clone picks up
            // the canvas/layer conventions; hidden until opened.
            window.transform.SetParent(tpl.transform.parent, false);
            // The window has already been moved out, so destroying the now-empty holder does not
            // touch it.
            UnityEngine.Object.Destroy(holder);
            window.SetActive(false);

            windowRect = (RectTransform)window.transform;
            // Center the window on screen: anchors and pivot at (0.5, 0.5).
            windowRect.anchorMin = new Vector2(0.5f, 0.5f);
            windowRect.anchorMax = new Vector2(0.5f, 0.5f);
            windowRect.pivot = new Vector2(0.5f, 0.5f);

            // ---- Window frame (cloned from the inserter's "panel-bg") ----
            Transform panelBg = FindPanelBg(window.transform);
            if (panelBg == null)
                throw new InvalidOperationException("panel-bg not found on inserter window template");

            // Restyle the cloned title text in place, keeping the template's
            // font, size and outline. Strip its Localizers first so a locale
            // refresh doesn't write the vanilla title back.
            Text panelTitle = panelBg.Find("title-text")?.GetComponent<Text>();
            if (panelTitle != null)
            {
                Widgets.StripLocalizers(panelTitle.gameObject);
                BindText(panelTitle, "猫猫面板(F9)", "Cat Panel (F9)");
            }

            // Every button in the template frame is reused as close.
            foreach (Button b in panelBg.GetComponentsInChildren<Button>(true))
            {
                // Assigning a fresh event drops every listener the template carried, including
                // persistent ones, so the only remaining action is Close.
                b.onClick = new Button.ButtonClickedEvent();
                b.onClick.AddListener(Close);
            }

            // The body band sits below the title.
            RectTransform bodyHostRt = Widgets.CreateBodyHost(panelBg, 56f);

            // The tab column is sized to its widest title; pages start past it.
            float tabWidth = TabWidth;
            // Uses each page's Title at build time; FitTabColumn re-measures from the
            // language-specific titles after a language change.
            foreach (Page p in UIPanel.Pages) tabWidth = Mathf.Max(tabWidth, MeasureTabWidth(p.Title) + TabLabelPad);
            float contentLeft = TabLeft + tabWidth + SidePad;
            float contentW = ContentMinWidth;

            float maxY = 0f;  // tallest page's stacked height

            float tabY = 0f;
            if (UIPanel.Pages.Count == 0)
            {
                Text hint = Widgets.CreateLabel(bodyHostRt, "", 0f, 0f, contentW + contentLeft, 18);
                BindText(hint, "还没有 mod 在这里注册页面。", "No mod has registered a page yet.");
                maxY = ((RectTransform)hint.transform).sizeDelta.y;
            }

            foreach (Page page in UIPanel.Pages)
            {
                PageView view = new PageView { Page = page };
                view.Tab = Widgets.CreateTabButton(bodyHostRt, page.Title, TabLeft, tabY, tabWidth, TabHeight,
                    () => { ShowPage(view); SyncCheckboxes(); });
                BindText(view.Tab.transform.Find("Text")?.GetComponent<Text>(), page.TitleZh, page.TitleEn);
                tabY += TabHeight + TabSpacing;

                // The page's own parent carries the content offset so the
                // stack root can stay at local (0,0) for the shared helpers.
                RectTransform pageParent = Widgets.PlaceTopLeft(new GameObject("page-" + page.Key, typeof(RectTransform)).transform, contentLeft, 0f, bodyHostRt);
                pageParent.sizeDelta = new Vector2(contentW, 8f);

                view.Panel = pageParent.gameObject;
                // Zero because the page parent already sits at the content left; FitTabColumn
                // moves the parent itself when the tab column width changes.
                view.ContentLeft = 0f;

                float rowTop = 0f;
                foreach (PageItem item in page.Items)
                {
                    float h = BuildItem(view, item, pageParent, 0f, rowTop, contentW);
                    // Only a first placement; RefitFrameToContent restacks every page from
                    // measured row heights once the texts are final.
                    rowTop += h + RowSpacing;
                }

                maxY = Mathf.Max(maxY, rowTop);
                // Moved last so it draws above the page content added before it.
                view.Tab.transform.SetAsLastSibling(); // tab renders over the next group's frame
                views.Add(view);
            }

            bodyHost = bodyHostRt;
            panelBgTransform = panelBg;
            RefitFrameToContent();
        }

        /// <summary>
        /// Resize the root from the current sizes of the spawned widgets and
        /// stretch the template frame (panel-bg, shadow) to fill it, so the
        /// frame always encloses every tab and content widget.
        /// </summary>
        static void RefitFrameToContent()
        {
            if (windowRect == null || bodyHost == null || panelBgTransform == null) return;

            RefreshDynamicHeights(bodyHost);

            // Restack every page at its content left edge.
            foreach (PageView v in views)
                RelayoutPageStack((RectTransform)v.Panel.transform, v.ContentLeft);

            AccumulateWidgetExtents(bodyHost, out float extentX, out float extentY);

            // Content bounds plus the title band and margins.
            float w = RowSpacing + extentX + OuterMargin;
            // The 56 matches the body-host offset passed in Build. Example: extents of 460 x 200
            // give w = 12 + 460 + 30 = 502 and h = 56 + 200 + 12 + 30 = 298.
            float h = 56f + extentY + RowSpacing + OuterMargin;

            ApplyFrameSize(windowRect, panelBgTransform, window.transform.Find("shadow"), w, h);
        }

        /// <summary>Recalculate rects whose widths/heights were borrowed from still-empty labels.</summary>
        static void RefreshDynamicHeights(RectTransform body)
        {
            // Forces a layout pass so preferred sizes reflect the texts just written before the
            // label and checkbox rects are resized from them.
            Canvas.ForceUpdateCanvases();
            foreach (Text captionText in body.GetComponentsInChildren<Text>(true))
                if (captionText.gameObject.name == "cat-label")
                    Widgets.RefreshLabelHeight(captionText);

            foreach (RectTransform rt in body.GetComponentsInChildren<RectTransform>(true))
                if (rt.gameObject.name == "cat-checkbox")
                    Widgets.RefreshCheckboxRow(rt);
        }

        /// <summary>
        /// Stack every direct cat-* child at `contentLeft`, packed in order with
        /// the page's RowSpacing.
        /// </summary>
        static void RelayoutPageStack(RectTransform panel, float contentLeft)
        {
            if (panel == null) return;
            float top = 0f;
            for (int i = 0; i < panel.childCount; i++)
            {
                Transform c = panel.GetChild(i);
                // Only cat-* RectTransform children take part in the stack; any other child keeps
                // its own position.
                if (!c.name.StartsWith("cat-", StringComparison.Ordinal) || !(c is RectTransform)) continue;
                float h = Widgets.MeasureStackRowHeight(c);
                Widgets.PlaceTopLeft(c, contentLeft, top, panel);
                top += h + RowSpacing;
            }
        }

        static void AccumulateWidgetExtents(RectTransform body, out float maxX, out float maxY)
        {
            maxX = 0f; maxY = 0f;
            // Inactive pages are included, so the frame is sized to the widest and tallest page
            // and keeps the same size when switching tabs.
            foreach (RectTransform rt in body.GetComponentsInChildren<RectTransform>(true))
            {
                if (rt == body) continue;
                string n = rt.gameObject.name;
                // Only these four widget names count toward the frame size; other descendants,
                // such as the page parents and checkbox parts, are skipped.
                if (n != "cat-checkbox" && n != "cat-button" && n != "cat-label" && n != "cat-tab") continue;
                OffsetFromBodyTopLeft(body, rt, out float x, out float y);
                maxX = Mathf.Max(maxX, x + rt.sizeDelta.x);
                maxY = Mathf.Max(maxY, y + rt.sizeDelta.y);
            }
        }

        /// <summary>Left/top edges measured from body's internal top-left.</summary>
        static void OffsetFromBodyTopLeft(RectTransform body, RectTransform rt, out float left, out float top)
        {
            left = 0f; top = 0f;
            // Adds up anchoredPositions from the widget up to the body, treating each as an offset
            // from its parent's top-left; y is negated because rows are placed at negative y.
            for (RectTransform n = rt; n != null && n != body; n = n.parent as RectTransform)
            {
                left += n.anchoredPosition.x;
                top += -n.anchoredPosition.y;
            }
        }

        /// <summary>
        /// Move panel-bg (and the shadow) directly under the root and destroy
        /// every other child of the root.
        /// </summary>
        static void NestPanelBgOnRoot(Transform root)
        {
            Transform bg = FindPanelBg(root);
            // Already a direct child: the template keeps its layout here and Build removes the
            // extra children itself.
            if (bg == null || bg.parent == root) return;

            Transform shadow = root.Find("shadow");
            if (shadow != null && shadow.parent != root) shadow.SetParent(root, false);

            bg.SetParent(root, false);
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform c = root.GetChild(i);
                if (c == bg || c == shadow) continue;
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
        }

        /// <summary>Find panel-bg as a direct child first, then by a deep search.</summary>
        static Transform FindPanelBg(Transform root)
        {
            // Transform.Find with a plain name only looks at direct children.
            if (root.Find("panel-bg") != null) return root.Find("panel-bg");
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name == "panel-bg") return t;
            return null;
        }

        /// <summary>Resize the root and stretch the template frame generically. The frame is not laid out by the mod.</summary>
        static void ApplyFrameSize(RectTransform root, Transform panelBg, Transform shadow, float w, float h)
        {
            root.sizeDelta = new Vector2(w, h);

            StretchChildFill(panelBg);
            StretchChildFill(shadow);
        }

        /// <summary>Stretch a child rect to fill its parent.</summary>
        static void StretchChildFill(Transform t)
        {
            RectTransform rt = t as RectTransform;
            if (rt == null) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        /// <summary>
        /// Width of a tab label: a throwaway Text cloned from the game's own
        /// stateText carries the same font, so preferredWidth measures the
        /// label as it will render.
        /// </summary>
        static float MeasureTabWidth(string text)
        {
            // A fresh clone per call carries the game's font; it is inactive and destroyed
            // straight after, so it never renders.
            Text m = UnityEngine.Object.Instantiate(UIRoot.instance.uiGame.assemblerWindow.stateText);
            m.gameObject.SetActive(false);
            Widgets.StripLocalizers(m.gameObject);
            m.text = text;
            m.fontSize = 16;
            m.horizontalOverflow = HorizontalWrapMode.Overflow;
            float w = m.preferredWidth;
            UnityEngine.Object.Destroy(m.gameObject);
            return w;
        }

        // ---- items ---------------------------------------------------------
        //
        // Renders the three item kinds a page can hold: checkbox, button, label.

        /// <summary>Render one item. <paramref name="y"/> is the row top (Y grows DOWN). Returns vertical space consumed.</summary>
        static float BuildItem(PageView view, PageItem item, Transform parent,
            float x, float y, float contentWidth)
        {
            switch (item)
            {
                case CheckboxItem check:
                {
                    float height = Widgets.CreateCheckbox(parent, "", x, y,
                        BodyFontSize, contentWidth, out UIButton btn, out Image checkImage);
                    BindText(btn.transform.Find("text")?.GetComponent<Text>(), check.TextZh, check.TextEn);

                    // Clicking just flips the backing entry; SyncCheckboxes,
                    // run every frame while the page is visible, paints the
                    // new value back into the image.
                    btn.onClick += _ => check.Entry.Value = !check.Entry.Value;

                    view.Checkboxes.Add((check, checkImage));
                    return height;
                }

                case ButtonItem action:
                {
                    // A width of zero or less means the button spans the full content width.
                    float w = action.Width > 0 ? action.Width : contentWidth;
                    UIButton btn = Widgets.CreateButton(parent, "", x, y, w, ButtonHeight,
                        ButtonFontSize, action.OnClick);
                    Text t = btn.transform.Find("button-text")?.GetComponent<Text>() ?? btn.GetComponentInChildren<Text>(true);
                    BindText(t, action.TextZh, action.TextEn);
                    return ButtonHeight;
                }

                case LabelItem label:
                {
                    Text t = Widgets.CreateLabel(parent, "", x, y, contentWidth, BodyFontSize);
                    BindText(t, label.TextZh, label.TextEn);
                    // The label's height at creation; RefreshDynamicHeights recomputes it once the
                    // real text is set.
                    return ((RectTransform)t.transform).sizeDelta.y;
                }

                default:
                    // Unknown item kinds render nothing and take no vertical space.
                    return 0f;
            }
        }
    }
}
