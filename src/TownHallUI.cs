/*
 * Builds a modal recruit window on the topmost screen-space overlay canvas each time Show runs,
 * and tears it down in Hide; the static _root is the only handle to the open window, so IsOpen and
 * re-opening both depend on it. Show resolves a canvas and font, generates the procedural fallback
 * sprites once, reads the optional theme PNGs from disk once per process, and then builds the dim
 * layer, window, frame, title, close button, status line and card row in that order. Each card's
 * recruit button calls into Plugin for its own race and writes the returned text to the one status
 * label shared by all cards. A sprite whose border is non-zero, whether from a sidecar file or
 * from the rounded generator, is drawn 9-sliced; any other sprite is drawn whole.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WelroDex
{
    // Town hall recruit UI: pure Canvas build — frame panel with title +
    // X close, horizontally scrolling villager cards using the game's
    // race roundIcon/icon, a price row and a "招募" recruit button.
    internal static class TownHallUI
    {
        /// <summary>
        /// Full-screen root of the open window, or null when closed. Every other object in the
        /// window is parented under it, so destroying it removes the whole window at once.
        /// </summary>
        static GameObject _root;
        /// <summary>
        /// Refreshed on every Show. When it is null, NewText leaves the TMP component's own default
        /// font in place.
        /// </summary>
        static TMP_FontAsset _font;
        /// <summary>
        /// Generated once and kept across windows because it is not parented under _root: a 32 px
        /// dark square with 10 px corners, whose 10 px border makes it sliceable.
        /// </summary>
        static Sprite _rounded;
        static Sprite _circle;
        /// <summary>
        /// These three colours start white and are set back to white whenever a disk sprite is
        /// loaded, so themed images show the PNG colours untinted.
        /// </summary>
        static Color _nativePanelColor = Color.white;
        static Color _nativeButtonColor = Color.white;
        static Color _nativeCardColor = Color.white;

        // ---- Reference layout ----
        const float WindowWidth = 1400f;
        /// <summary>
        /// Reference window size in canvas units. Title, status line and card row are all
        /// positioned from the window's edges using the insets below.
        /// </summary>
        const float WindowHeight = 735f;
        /// <summary>
        /// Title, status line and card row share this inset on both sides, giving them a common
        /// inner width of 1400 - 2 * 110 = 1180.
        /// </summary>
        const float ContentInsetX = 110f;
        /// <summary>
        /// The card row's top edge sits 239 below the window top. The status line sits at 239 + 300
        /// + 20 = 559 below the top.
        /// </summary>
        const float ContentInsetTop = 239f;
        const float ContentInsetBottom = 196f;

        // Theme sprites loaded from disk.
        static Sprite _nativePanelSprite;
        // Persisted theme PNGs (Assets/*.png).
        const string PanelPng = "fc_theme_panel.png";
        /// <summary>
        /// All theme file names are resolved inside ThemeAssetsDir. Each file may have a .meta.txt
        /// sidecar that supplies its slice border and pixels per unit.
        /// </summary>
        const string ButtonPng = "fc_theme_button.png";
        const string CardPng = "fc_theme_card.png";
        const string CardHeaderPng = "fc_theme_card_header.png";
        const string AvatarRingPng = "fc_theme_avatar_ring.png";
        /// <summary>
        /// A row of n cards is n * 220 + (n - 1) * 15 wide. Five cards take 1160, which fits the
        /// 1180 inner width; six take 1395, which overflows and scrolls.
        /// </summary>
        const float CardWidth = 220f;
        const float CardGap = 15f;
        const float ButtonHeight = 52f;
        /// <summary>
        /// This is also the height of the scroll row, so cards fill the row exactly.
        /// </summary>
        const float CardHeight = 300f; // card 300

        /// <summary>
        /// True from a successful Show until Hide, because both of them maintain _root.
        /// </summary>
        internal static bool IsOpen { get { return _root != null; } }

        /// <summary>
        /// Rebuilds the window from scratch each call. Any window already open is hidden first, so
        /// at most one window exists at a time.
        /// </summary>
        internal static void Show()
        {
            try
            {
                if (_root != null) Hide();
                Canvas canvas = FindCanvas();
                // Without an overlay canvas nothing is created and _root stays null, so IsOpen
                // remains false.
                if (canvas == null) { Plugin.LogError("FC TOWNHALL ui: no overlay canvas found"); return; }
                _font = FindGameFont();
                // The procedural sprites are made only on the first Show. Later windows reuse
                // them, since destroying _root does not touch them.
                if (_rounded == null)
                    _rounded = MakeRoundedSprite(32, 10,
                        new Color(0.13f, 0.12f, 0.11f, 1f));
                if (_circle == null)
                    _circle = MakeCircleSprite(128);
                // Both loaders set a flag before loading, so the disk is read only on the first
                // Show and later Show calls reuse whatever sprites were found.
                LoadStaticAssetsOnce();
                LoadPersistedTheme();

                _root = NewGO("FC_TownHall_Root", canvas.transform);
                Stretch(_root.GetComponent<RectTransform>());
                // The dim layer covers the whole canvas at 60% black and is a raycast target with
                // a Button. A click anywhere outside the window closes it, and the click does not
                // reach the game behind.
                Image dim = _root.AddComponent<Image>();
                dim.color = new Color(0f, 0f, 0f, 0.6f);
                dim.raycastTarget = true;
                Button dimClose = _root.AddComponent<Button>();
                dimClose.transition = Selectable.Transition.None;
                dimClose.onClick.AddListener(Hide);

                GameObject window = NewGO("Window", _root.transform);
                Center(window.GetComponent<RectTransform>(), WindowWidth, WindowHeight);
                // backdrop covering the whole window
                GameObject bgGo = NewGO("Backdrop", window.transform);
                // The backdrop fills the whole window, which itself is 1400 x 735 and centred on
                // the canvas.
                RectTransform bgRt = bgGo.GetComponent<RectTransform>();
                bgRt.anchorMin = Vector2.zero; bgRt.anchorMax = Vector2.one;
                bgRt.offsetMin = Vector2.zero; bgRt.offsetMax = Vector2.zero;
                Image bgImg = bgGo.AddComponent<Image>();
                // With a disk panel sprite, the backdrop is a near-opaque plain fill drawn under
                // the frame. Otherwise the rounded sprite is used; its tint must be set after
                // ApplySprite, because ApplySprite resets the colour to white.
                if (_nativePanelSprite != null)
                    bgImg.color = new Color(0.07f, 0.06f, 0.05f, 0.97f);
                else
                {
                    ApplySprite(bgImg, null, _rounded);
                    bgImg.color = new Color(0.23f, 0.20f, 0.16f, 1.0f);
                }
                // This transition-less Button consumes clicks inside the window. Without it, those
                // clicks would pass through to the dim layer's Button and close the window.
                bgGo.AddComponent<Button>().transition = Selectable.Transition.None;

                // theme frame over the whole window, 9-sliced when the
                // sprite carries a border
                GameObject frameGo = null;
                Image fmImg = null;
                if (_nativePanelSprite != null)
                {
                    frameGo = NewGO("Frame", window.transform);
                    RectTransform frt = frameGo.GetComponent<RectTransform>();
                    frt.anchorMin = Vector2.zero;
                    frt.anchorMax = Vector2.one;
                    frt.offsetMin = Vector2.zero;
                    frt.offsetMax = Vector2.zero;
                    fmImg = frameGo.AddComponent<Image>();
                    fmImg.sprite = _nativePanelSprite;
                    var pb = _nativePanelSprite.border;
                    // If any side of the border is non-zero, the frame is sliced so its edges keep
                    // their size. A PNG loaded without a sidecar has a zero border and is
                    // stretched as a whole.
                    fmImg.type = (pb.x > 0 || pb.y > 0 || pb.z > 0 || pb.w > 0)
                        ? Image.Type.Sliced : Image.Type.Simple;
                    fmImg.color = _nativePanelColor;
                    // The frame ignores raycasts, so clicks reach the backdrop beneath it.
                    fmImg.raycastTarget = false;
                }

                // large ornate title "城镇大厅"
                TMP_Text title = NewText("Title", window.transform,
                    "城镇大厅", 34f, TextAlignmentOptions.Center);
                title.color = new Color(0.83f, 0.68f, 0.32f, 1f);
                // Anchor and pivot are both at the top-left, which places the title 110 from the
                // left and 52 below the top, 1180 wide.
                Place(title.rectTransform,
                    ContentInsetX, -52f, WindowWidth - ContentInsetX * 2f,
                    46f, new Vector2(0f, 1f));

                // X close button, top-right
                GameObject close = NewGO("Close", window.transform);
                // Anchored at the top-right corner, this puts the 40 x 40 button 4 units in from
                // the right edge and 2 units down from the top.
                Place(close.GetComponent<RectTransform>(),
                    -4f, -2f, 40f, 40f, new Vector2(1f, 1f));
                Image closeBg = close.AddComponent<Image>();
                // The background is fully transparent but still a raycast target, so the whole 40
                // x 40 square is clickable while only the X label shows.
                closeBg.color = new Color(0f, 0f, 0f, 0f);
                closeBg.raycastTarget = true;
                Button closeBtn = close.AddComponent<Button>();
                closeBtn.targetGraphic = closeBg;
                closeBtn.onClick.AddListener(Hide);
                TMP_Text xLabel = NewText("X", close.transform, "X",
                    26f, TextAlignmentOptions.Center);
                xLabel.color = new Color(0.92f, 0.90f, 0.86f, 1f);
                Center(xLabel.rectTransform, 40f, 40f);

                // The status line under the cards shows what a recruit click returned.
                TMP_Text status = NewText("Status", window.transform, "", 22f, TextAlignmentOptions.Center);
                // Placed at y = -(239 + 300 + 20) = -559, which is 20 units below the bottom of
                // the card row.
                Place(status.rectTransform, ContentInsetX, -(ContentInsetTop + CardHeight + 20f), WindowWidth - ContentInsetX * 2f, 34f, new Vector2(0f, 1f));
                // Cards are built after the status line because every card's click handler writes
                // into that label.
                BuildRaceCards(window.transform, status);
                Plugin.LogInfo("FC TOWNHALL ui opened");
            }
            catch (Exception e)
            {
                // If any step throws, the partly built window is removed and IsOpen goes back to
                // false.
                Plugin.LogError("FC ERR TownHallUI.Show: " + e);
                Hide();
            }
        }

        /// <summary>
        /// Does nothing when no window is open. It also serves directly as the click handler for
        /// the dim layer and the X button.
        /// </summary>
        internal static void Hide()
        {
            try
            {
                if (_root != null)
                {
                    // Object.Destroy takes effect at the end of the frame. Clearing _root
                    // immediately makes IsOpen false at once, so a following Show builds a fresh
                    // root rather than reusing the dying one.
                    UnityEngine.Object.Destroy(_root);
                    _root = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a horizontally scrolling row that holds one card per playable race from Plugin.
        /// </summary>
        static void BuildRaceCards(Transform window, TMP_Text status)
        {
            var races = Plugin.FC_PlayableRaces();
            // With no races, the scroll row is never built, and the window shows only its title,
            // close button and this status.
            if (races.Count == 0)
            {
                if (status != null)
                    status.text = "没有可选种族 / no races available";
                Plugin.LogInfo("FC TOWNHALL no races available");
                return;
            }

            // horizontally scrolling card row
            const float rowH = CardHeight;
            GameObject scroll = NewGO("Scroll", window);
            RectTransform srt = scroll.GetComponent<RectTransform>();
            // The row spans the window between the side insets and is pinned to the top.
            // offsetMax.y = -239 and offsetMin.y = -(239 + 300) = -539 give it a height of 300.
            srt.anchorMin = new Vector2(0f, 1f);
            srt.anchorMax = new Vector2(1f, 1f);
            srt.pivot = new Vector2(0.5f, 1f);
            srt.offsetMax = new Vector2(-ContentInsetX, -ContentInsetTop);
            srt.offsetMin = new Vector2(ContentInsetX, -(ContentInsetTop + rowH));
            // A transparent raycast target lets drag and wheel input register anywhere in the row,
            // including the gaps between cards.
            Image scrollBg = scroll.AddComponent<Image>();
            // transparent raycast catcher for scrolling
            scrollBg.color = new Color(0f, 0f, 0f, 0f);
            scrollBg.raycastTarget = true;

            GameObject viewport = NewGO("Viewport", scroll.transform);
            Stretch(viewport.GetComponent<RectTransform>());
            // RectMask2D clips any card that extends past the row's visible width.
            viewport.AddComponent<RectMask2D>();

            GameObject content = NewGO("Content", viewport.transform);
            RectTransform crt = content.GetComponent<RectTransform>();
            // Content is anchored to the left edge at full height. Its width comes from the
            // ContentSizeFitter, which uses the layout group's preferred width: the card widths
            // plus the gaps.
            crt.anchorMin = new Vector2(0f, 0f);
            crt.anchorMax = new Vector2(0f, 1f);
            crt.pivot = new Vector2(0f, 0.5f);
            crt.offsetMin = Vector2.zero;
            crt.offsetMax = Vector2.zero;
            HorizontalLayoutGroup hlg = content.AddComponent<HorizontalLayoutGroup>();
            hlg.spacing = CardGap;
            hlg.padding = new RectOffset(0, 0, 0, 0);
            hlg.childAlignment = TextAnchor.MiddleLeft;
            // The layout group positions children without resizing them, so each card keeps its
            // 220 x 300 size.
            hlg.childControlWidth = false;
            hlg.childControlHeight = false;
            hlg.childForceExpandWidth = false;
            hlg.childForceExpandHeight = false;
            ContentSizeFitter csf = content.AddComponent<ContentSizeFitter>();
            csf.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            csf.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

            // Scrolling is horizontal only. Elastic movement lets the row overshoot and spring
            // back, and each wheel step moves the content by 30.
            ScrollRect sr = scroll.AddComponent<ScrollRect>();
            sr.viewport = viewport.GetComponent<RectTransform>();
            sr.content = crt;
            sr.horizontal = true;
            sr.vertical = false;
            sr.movementType = ScrollRect.MovementType.Elastic;
            sr.scrollSensitivity = 30f;

            // Cards appear left to right in the list's order, and all of them share the single
            // status label.
            foreach (var race in races)
                BuildCard(content.transform, race, status);
        }

        static GameObject BuildCard(Transform parent,
            Eremite.Model.RaceModel race, TMP_Text status)
        {
            // The race's asset name is used in the object name, so each card can be identified in
            // the hierarchy.
            GameObject card = NewGO("Card_" + race.name, parent);
            card.GetComponent<RectTransform>().sizeDelta =
                new Vector2(CardWidth, CardHeight);
            // These preferred sizes are what the row's layout group reports to the
            // ContentSizeFitter when it computes the total width.
            LayoutElement ce = card.AddComponent<LayoutElement>();
            ce.preferredWidth = CardWidth;
            ce.preferredHeight = CardHeight;
            Image cbg = card.AddComponent<Image>();
            // card body: disk theme sprite when present, else the rounded
            // fallback
            if (_nativeCardSprite != null)
            {
                cbg.sprite = _nativeCardSprite;
                var cb = _nativeCardSprite.border;
                cbg.type = (cb.x > 0 || cb.y > 0 || cb.z > 0 || cb.w > 0)
                    ? Image.Type.Sliced : Image.Type.Simple;
                cbg.color = _nativeCardColor;
            }
            else
            {
                cbg.sprite = _rounded;
                cbg.type = Image.Type.Sliced;
                cbg.color = new Color(0.11f, 0.12f, 0.13f, 1f);
            }
            // vertical stack: header, avatar, price, recruit button
            var cvlg = card.AddComponent<VerticalLayoutGroup>();
            // Children are stretched to the inner width 220 - 16 - 16 = 188 and keep their own
            // heights. The stack uses 16 + 34 + 10 + 112 + 10 + 34 + 10 + 52 + 12 = 290 of the
            // card's 300.
            cvlg.spacing = 10f;
            cvlg.padding = new RectOffset(16, 16, 16, 12);
            cvlg.childAlignment = TextAnchor.UpperCenter;
            cvlg.childControlWidth = true;
            cvlg.childControlHeight = false;
            cvlg.childForceExpandWidth = true;
            cvlg.childForceExpandHeight = false;

            string displayName = null;
            // Uses the localized name when one exists, otherwise the asset name. If reading it
            // throws, the name stays null and NewText shows empty text.
            try { displayName = race.displayName != null ? race.displayName.Text : race.name; }
            catch { }

            // top nameplate bar
            GameObject header = NewGO("Header", card.transform);
            header.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 34f);
            LayoutElement hle = header.AddComponent<LayoutElement>();
            hle.preferredHeight = 34f; hle.minHeight = 34f;
            Image hbg = header.AddComponent<Image>();
            if (_cardHeaderSprite != null)
            {
                hbg.sprite = _cardHeaderSprite;
                var hb = _cardHeaderSprite.border;
                hbg.type = (hb.x > 0 || hb.y > 0 || hb.z > 0 || hb.w > 0)
                    ? Image.Type.Sliced : Image.Type.Simple;
                hbg.color = Color.white;
            }
            else
            {
                hbg.color = new Color(0.10f, 0.10f, 0.11f, 0.95f);
            }
            hbg.raycastTarget = false;
            TMP_Text hLabel = NewText("HeaderLabel", header.transform, displayName,
                22f, TextAlignmentOptions.Center);
            hLabel.color = new Color(0.86f, 0.70f, 0.34f, 1f);
            // The label box is 188 wide, matching the inner width the card's layout gives the
            // header.
            Center(hLabel.rectTransform, 188f, 34f);

            // big native round icon with an optional ring overlay
            GameObject avatarBox = NewGO("AvatarBox", card.transform);
            // The box is stretched to 188 wide by the card layout. The avatar fills it with
            // preserveAspect on, so a square icon draws 112 x 112 in the centre.
            avatarBox.GetComponent<RectTransform>().sizeDelta =
                new Vector2(0f, 112f);
            LayoutElement ale = avatarBox.AddComponent<LayoutElement>();
            ale.preferredWidth = 112f; ale.preferredHeight = 112f;
            ale.minHeight = 112f;
            GameObject avatarGo = NewGO("Avatar", avatarBox.transform);
            Stretch(avatarGo.GetComponent<RectTransform>());
            Image avatar = avatarGo.AddComponent<Image>();
            Sprite icon = null;
            try
            {
                // Prefer the round icon, then the plain icon, then the generated white circle if
                // both are missing or reading them throws.
                icon = race.roundIcon != null ? race.roundIcon : race.icon;
            }
            catch { }
            if (icon == null) icon = _circle;
            avatar.sprite = icon;
            avatar.preserveAspect = true;
            avatar.raycastTarget = false;
            // The ring is created after the avatar in the same box, so it draws on top of the icon
            // over the same stretched area.
            if (_avatarRingSprite != null)
            {
                GameObject ringGo = NewGO("Ring", avatarBox.transform);
                Stretch(ringGo.GetComponent<RectTransform>());
                Image ring = ringGo.AddComponent<Image>();
                ring.sprite = _avatarRingSprite;
                ring.color = Color.white;
                ring.preserveAspect = true;
                ring.raycastTarget = false;
            }

            // price row: "2" + amber icon
            GameObject price = NewGO("Price", card.transform);
            price.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, 34f);
            LayoutElement ple = price.AddComponent<LayoutElement>();
            ple.preferredHeight = 34f; ple.minHeight = 34f;
            HorizontalLayoutGroup plg = price.AddComponent<HorizontalLayoutGroup>();
            plg.spacing = 6f; plg.childAlignment = TextAnchor.MiddleCenter;
            plg.childControlWidth = true; plg.childControlHeight = true;
            plg.childForceExpandWidth = false;
            TMP_Text priceText = NewText("PriceText", price.transform,
                "2", 26f,
                TextAlignmentOptions.Center);
            LayoutElement ptle = priceText.gameObject.AddComponent<LayoutElement>();
            ptle.preferredWidth = 40f; ptle.minWidth = 34f;
            GameObject amberGo = NewGO("AmberIcon", price.transform);
            LayoutElement ale2 = amberGo.AddComponent<LayoutElement>();
            ale2.preferredWidth = 34f; ale2.preferredHeight = 34f;
            Image amberImg = amberGo.AddComponent<Image>();
            // FindAmberIcon runs once for every card, repeating the goods scan each time.
            amberImg.sprite = FindAmberIcon();
            amberImg.preserveAspect = true;
            amberImg.raycastTarget = false;

            // recruit button
            GameObject btn = NewGO("Recruit", card.transform);
            btn.GetComponent<RectTransform>().sizeDelta = new Vector2(0f, ButtonHeight);
            LayoutElement ble = btn.AddComponent<LayoutElement>();
            ble.preferredHeight = ButtonHeight; ble.minHeight = ButtonHeight;
            ble.flexibleHeight = 0f;
            Image bbg = btn.AddComponent<Image>();
            // Uses the disk button sprite if one was loaded, else the rounded sprite. The gold
            // tint is applied only in the fallback case, because ApplySprite sets the colour to
            // white.
            ApplySprite(bbg, _nativeButtonSprite, _rounded);
            if (_nativeButtonSprite == null)
                bbg.color = new Color(0.62f, 0.46f, 0.19f, 1f);
            Button b = btn.AddComponent<Button>();
            b.targetGraphic = bbg;
            TMP_Text bLabel = NewText("Label", btn.transform, "招募",
                20f, TextAlignmentOptions.Center);
            Center(bLabel.rectTransform, 188f, 52f);
            // Each button's handler keeps a reference to its own card's race.
            Eremite.Model.RaceModel capturedRace = race;
            b.onClick.AddListener(() =>
            {
                try
                {
                    // Plugin's result string is shown as-is on the status line. The log line adds
                    // the amber amount, read from FC_AmberAmount after the recruit call.
                    string result = Plugin.FC_RecruitVillager(capturedRace);
                    Plugin.LogInfo("FC TOWNHALL ui " + result + " 琥珀="
                        + Plugin.FC_AmberAmount());
                    // The outcome of a recruit click shows on the status line and goes to
                    // the log.
                    if (status != null) status.text = result;
                }
                catch (Exception ex)
                {
                    // Any exception shows a generic message on the status line and logs only the
                    // exception message.
                    if (status != null) status.text = "错误 / error";
                    Plugin.LogError("FC ERR recruit click: " + ex.Message);
                }
            });
            return card;
        }

        // ------------------------------------------------------------
        // UI helpers
        // ------------------------------------------------------------

        static GameObject NewGO(string name, Transform parent)
        {
            // The RectTransform is added at creation. SetParent with worldPositionStays false
            // keeps local values, so every size and offset is in the parent's units, and scale is
            // forced to one.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().localScale = Vector3.one;
            return go;
        }

        /// <summary>
        /// Creates a TMP UGUI text with the cached game font and a light default colour. The text
        /// is not a raycast target, so it never blocks clicks on a button under it.
        /// </summary>
        static TMP_Text NewText(string name, Transform parent, string text,
            float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().localScale = Vector3.one;
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            // Null text becomes an empty string.
            t.text = text ?? "";
            t.fontSize = size;
            t.alignment = align;
            t.color = new Color(0.93f, 0.90f, 0.84f, 1f);
            t.raycastTarget = false;
            // Word wrapping is off, so a long name overflows its fixed box instead of wrapping
            // onto more lines.
            t.enableWordWrapping = false;
            return t;
        }

        /// <summary>
        /// Makes the rect fill its parent exactly.
        /// </summary>
        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Gives the rect a fixed size centred on its parent.
        /// </summary>
        static void Center(RectTransform rt, float w, float h)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(w, h);
        }

        static void Place(RectTransform rt, float x, float y, float w, float h,
            Vector2 anchor)
        {
            // With anchor and pivot at the same point, (x, y) offsets that corner of the element
            // from the same corner of the parent. For example, anchor (1,1) with x = -4 puts the
            // right edge 4 units inside the parent's right edge.
            rt.anchorMin = anchor; rt.anchorMax = anchor; rt.pivot = anchor;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // Theme sprites are persisted PNGs decoded via ImageConversion.
        static Type FindImageConversionType()
        {
            // Not on the compile surface (UnityEngine.ImageConversionModule
            // not referenced) — resolve at runtime across loaded assemblies.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // Passing false makes GetType return null instead of throwing. An assembly
                    // that throws anyway is skipped, and the first assembly that has the type
                    // wins.
                    Type t = asm.GetType("UnityEngine.ImageConversion", false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        // Decode PNG bytes into a Texture2D (Unity has multiple decode APIs
        // across versions).
        static bool DecodePng(Texture2D tex, byte[] bytes)
        {
            try
            {
                // First tries the instance method Texture2D.LoadImage(byte[]) through reflection,
                // then the static ImageConversion.LoadImage(Texture2D, byte[]).
                var li = typeof(Texture2D).GetMethod("LoadImage",
                    new Type[] { typeof(byte[]) });
                if (li != null)
                {
                    li.Invoke(tex, new object[] { bytes });
                    // True here means a decode method was found and called without throwing.
                    return true;
                }
            }
            catch { }
            try
            {
                Type ic = FindImageConversionType();
                if (ic != null)
                {
                    var m = ic.GetMethod("LoadImage",
                        new Type[] { typeof(Texture2D), typeof(byte[]) });
                    if (m != null)
                    {
                        m.Invoke(null, new object[] { tex, bytes });
                        return true;
                    }
                }
            }
            catch { }
            // Returns false only when neither method exists or both calls threw.
            return false;
        }

        // Theme PNGs live in an Assets folder next to the plugin assembly,
        // else under the BepInEx plugin folder.
        static string ThemeAssetsDir()
        {
            try
            {
                // When the assembly has a location, the result is the Assets folder beside it.
                // This branch does not check whether that folder exists.
                string loc = typeof(TownHallUI).Assembly.Location;
                if (!string.IsNullOrEmpty(loc))
                    return System.IO.Path.Combine(
                        System.IO.Path.GetDirectoryName(loc), "Assets");
            }
            catch { }
            try
            {
                // Used only when the assembly location is empty or unreadable: a fixed subfolder
                // under BepInEx's plugin path.
                if (!string.IsNullOrEmpty(BepInEx.Paths.PluginPath))
                    return System.IO.Path.Combine(BepInEx.Paths.PluginPath,
                        "LorbeTix_Technology-WelroDex", "Assets");
            }
            catch { }
            return null;
        }

        // Persisted png + its sprite border/PPU from a *.meta.txt sidecar
        // (L,T,R,B,ppu).
        static Sprite LoadPersistedSprite(string fileName)
        {
            try
            {
                // Returns null on a missing folder or file, an empty file, a decode failure, or
                // any exception, including a non-numeric sidecar field.
                string dir = ThemeAssetsDir();
                if (string.IsNullOrEmpty(dir)) return null;
                string pngPath = System.IO.Path.Combine(dir, fileName);
                if (!System.IO.File.Exists(pngPath)) return null;
                byte[] bytes = System.IO.File.ReadAllBytes(pngPath);
                if (bytes == null || bytes.Length == 0) return null;
                // The 2 x 2 size is only a starting point; decoding the PNG sets the texture's
                // real dimensions.
                Texture2D tex = new Texture2D(2, 2,
                    TextureFormat.ARGB32, false);
                if (!DecodePng(tex, bytes)) return null;

                Vector4 borderVec = Vector4.zero;
                // Defaults when there is no usable sidecar: no border, which means the sprite is
                // drawn Simple, and 100 pixels per unit.
                float ppu = 100f;
                // Sidecar .meta.txt next to the png.
                string metaPath = System.IO.Path.ChangeExtension(
                    pngPath, ".meta.txt");
                if (System.IO.File.Exists(metaPath))
                {
                    string[] parts = System.IO.File.ReadAllText(metaPath)
                        .Split(',');
                    // Fields map in order to border x, y, z, w and then pixels per unit. For
                    // example, "12,12,12,12,100" gives a 12 px border on every side. A sidecar
                    // with fewer than five fields is ignored entirely, and fields beyond the fifth
                    // are ignored.
                    if (parts.Length >= 5)
                    {
                        borderVec = new Vector4(float.Parse(parts[0]),
                            float.Parse(parts[1]), float.Parse(parts[2]),
                            float.Parse(parts[3]));
                        ppu = float.Parse(parts[4]);
                    }
                }
                // Create with the border-taking Sprite.Create overload so the
                // slice border is carried.
                return Sprite.Create(tex,
                    new Rect(0, 0, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f), ppu, 0,
                    SpriteMeshType.FullRect, borderVec);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs its body once. Later calls return the cached result without touching the disk
        /// again.
        /// </summary>
        static bool LoadPersistedTheme()
        {
            if (_diskThemeChecked) return _diskThemeLoaded;
            _diskThemeChecked = true;
            try
            {
                // The panel sprite gates the whole disk theme.
                Sprite panel = LoadPersistedSprite(PanelPng);
                // Without the panel PNG, the button and card PNGs are not read here and the result
                // stays false. The card sprite can still come from LoadStaticAssetsOnce.
                if (panel == null)
                {
                    return false;
                }
                _nativePanelSprite = panel;
                _nativePanelColor = Color.white;

                // The button and card sprites are each optional; a missing one leaves the existing
                // field unchanged.
                Sprite btn = LoadPersistedSprite(ButtonPng);
                if (btn != null)
                {
                    _nativeButtonSprite = btn;
                    _nativeButtonColor = Color.white;
                }
                Sprite crd = LoadPersistedSprite(CardPng);
                if (crd != null)
                {
                    _nativeCardSprite = crd;
                    _nativeCardColor = Color.white;
                }
                _diskThemeLoaded = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Instantiates a native prefab and returns the newly spawned root.
        static GameObject SpawnThemeSource<T>(Transform parent)
            where T : Component
        {
            try
            {
                // The prefab path comes from the game's PrefabAttribute for T. The prefab is
                // loaded from Resources and instantiated under the parent with its local transform
                // kept.
                string path = Eremite.View.PrefabAttribute.PrefabPath<T>();
                if (string.IsNullOrEmpty(path)) return null;
                GameObject prefab = UnityEngine.Resources.Load<GameObject>(path);
                if (prefab == null) return null;
                // The child count is recorded before instantiation, so any object spawned by a
                // call that then throws can still be found at index before or later.
                int before = parent.childCount;
                try
                {
                    return UnityEngine.Object.Instantiate(prefab, parent, false);
                }
                catch (Exception)
                {
                    // Instantiation may have thrown after spawning; return
                    // the first new child if there is one.
                    for (int i = before; i < parent.childCount; i++)
                    {
                        Transform c = parent.GetChild(i);
                        if (c != null) return c.gameObject;
                    }
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Apply a sprite: bordered sprites get Sliced mode, others Simple;
        // falls back to the procedural rounded sprite.
        static void ApplySprite(Image img, Sprite native, Sprite fallback)
        {
            // If both native and fallback are null, the sprite stays null and the image's type and
            // colour are left unchanged.
            img.sprite = native != null ? native : fallback;
            if (img.sprite == null) return;
            var b = img.sprite.border;
            bool hasBorder = b.x > 0 || b.y > 0 || b.z > 0 || b.w > 0;
            img.type = hasBorder ? Image.Type.Sliced : Image.Type.Simple;
            // The colour is reset to white, so callers that want a tint must set it after this
            // call.
            img.color = Color.white;
        }

        /// <summary>
        /// These flags are set before loading starts, so a load that fails is not retried on later
        /// Show calls.
        /// </summary>
        static bool _staticAssetsLoaded;
        static bool _diskThemeChecked;
        static bool _diskThemeLoaded;
        /// <summary>
        /// Loads the card, header and ring sprites independently of the panel sprite. Any file that
        /// is missing leaves its field null, and BuildCard then draws the plain fallback.
        /// </summary>
        static void LoadStaticAssetsOnce()
        {
            if (_staticAssetsLoaded) return;
            _staticAssetsLoaded = true;
            try
            {
                Sprite slot = LoadPersistedSprite(CardPng);
                if (slot != null)
                {
                    _nativeCardSprite = slot;
                    _nativeCardColor = Color.white;
                }
                Sprite bp = LoadPersistedSprite(CardHeaderPng);
                if (bp != null) _cardHeaderSprite = bp;
                Sprite ring = LoadPersistedSprite(AvatarRingPng);
                if (ring != null) _avatarRingSprite = ring;
            }
            catch (Exception) { }
        }

        // Skips canvases belonging to runtime inspector tools
        // (UnityExplorer / UniverseLib).
        static bool IsForeignCanvas(Canvas c)
        {
            try
            {
                // Checks the canvas object and up to 11 of its ancestors, 12 names at most. A
                // case-insensitive name match at any level excludes the canvas.
                Transform t = c.transform;
                for (int i = 0; i < 12 && t != null; i++, t = t.parent)
                {
                    string n = t.name;
                    // Empty names are skipped, but the walk continues up to the parent.
                    if (string.IsNullOrEmpty(n)) continue;
                    string lower = n.ToLowerInvariant();
                    if (lower.Contains("explorer") || lower.Contains("universelib") ||
                        lower.Contains("universe") || lower.StartsWith("ue_")) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// These stay null until a loader finds the matching PNG, and BuildCard checks each one
        /// before use.
        /// </summary>
        static Sprite _nativeButtonSprite;
        static Sprite _nativeCardSprite;
        static Sprite _cardHeaderSprite;
        static Sprite _avatarRingSprite;

        // ------------------------------------------------------------
        // Game canvas / font / icon discovery
        // ------------------------------------------------------------

        static Canvas _cachedCanvas;

        static Canvas FindCanvas()
        {
            // The cached canvas is reused only while it is still active and enabled; otherwise a
            // full rescan runs.
            if (_cachedCanvas != null && _cachedCanvas.isActiveAndEnabled)
                return _cachedCanvas;
            Canvas best = null;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, which the active check below
                // filters out. Only active screen-space-overlay canvases that are not foreign are
                // kept.
                Canvas[] all = UnityEngine.Resources.FindObjectsOfTypeAll<Canvas>();
                for (int i = 0; i < all.Length; i++)
                {
                    Canvas c = all[i];
                    if (c == null || !c.isActiveAndEnabled) continue;
                    if (c.renderMode != RenderMode.ScreenSpaceOverlay) continue;
                    if (IsForeignCanvas(c)) continue;
                    // The highest sortingOrder wins. Because the comparison is >=, a tie goes to
                    // the later entry: with orders 0, 10 and 10, the third canvas is chosen.
                    if (best == null || c.sortingOrder >= best.sortingOrder)
                        best = c;
                }
            }
            catch { }
            // A null result is cached too, but the null check at the top forces a rescan on the
            // next call.
            _cachedCanvas = best;
            return best;
        }

        static TMP_FontAsset FindGameFont()
        {
            try
            {
                // Takes the font of the first loaded TMP text that has one. If none is found or
                // the scan throws, TMP's default font asset is used.
                TMP_Text[] all = UnityEngine.Resources.FindObjectsOfTypeAll<TMP_Text>();
                for (int i = 0; i < all.Length; i++)
                {
                    TMP_Text t = all[i];
                    if (t != null && t.font != null) return t.font;
                }
            }
            catch { }
            return TMP_Settings.defaultFontAsset;
        }

        static Sprite FindAmberIcon()
        {
            // look the amber good up in the game settings, then via the
            // API helper
            try
            {
                // Scans the game's goods list and matches "Amber" case-insensitively in the good's
                // Name, falling back to its asset name. The first match that has an icon wins.
                var settings = Eremite.Controller.MainController.Instance == null
                    ? null : Eremite.Controller.MainController.Instance.Settings;
                if (settings != null && settings.Goods != null)
                {
                    foreach (var good in settings.Goods)
                    {
                        if (good == null || good.icon == null) continue;
                        string n = null;
                        try { n = good.Name; } catch { }
                        if (string.IsNullOrEmpty(n)) n = good.name;
                        if (!string.IsNullOrEmpty(n) &&
                            n.IndexOf("Amber", StringComparison.OrdinalIgnoreCase) >= 0)
                            return good.icon;
                    }
                }
            }
            catch { }
            try
            {
                // Used when the settings scan finds nothing: asks the API helper for the amber
                // good directly.
                Eremite.Model.GoodModel g = ATS_API.Helpers.GoodsTypesExtensions.ToGoodModel("[Valuable] Amber");
                if (g != null && g.icon != null) return g.icon;
            }
            catch { }
            // The last resort is the generated white circle, which is null if Show has not created
            // it yet.
            return _circle;
        }

        static Sprite MakeRoundedSprite(int size, int radius, Color color)
        {
            // Builds the mask pixel by pixel. cx and cy measure how far a pixel lies into a corner
            // zone; only pixels inside both zones and beyond the radius are made transparent.
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float cx = 0f, cy = 0f;
                    // For size 32 and radius 10, pixel (0,0) gets cx = cy = 9.5. Since 9.5² + 9.5²
                    // = 180.5 > 100, it is transparent. Pixel (9,9) gets 0.5 and 0.5 and is
                    // filled.
                    if (x < radius) cx = radius - x - 0.5f;
                    else if (x >= size - radius) cx = x - (size - radius) + 0.5f;
                    if (y < radius) cy = radius - y - 0.5f;
                    else if (y >= size - radius) cy = y - (size - radius) + 0.5f;
                    bool inCorner = cx > 0f && cy > 0f;
                    bool inside = !inCorner || (cx * cx + cy * cy <= (radius * radius + 0.001f));
                    px[y * size + x] = inside ? color : new Color(0f, 0f, 0f, 0f);
                }
            }
            t.SetPixels(px);
            t.Apply();
            // Clamp wrap mode keeps stretched edges from sampling the opposite side of the
            // texture.
            t.wrapMode = TextureWrapMode.Clamp;
            // The border equals the radius, so when sliced the corners keep their curve and only
            // the straight middle parts stretch.
            Vector4 border = new Vector4(radius, radius, radius, radius);
            return Sprite.Create(t, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
        }

        /// <summary>
        /// Generates a white disc whose soft edge is one pixel wide. Because it is white, an
        /// Image's colour tints it directly. Having no border, it is drawn Simple.
        /// </summary>
        static Sprite MakeCircleSprite(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] px = new Color[size * size];
            // For size 128, r = 63. Alpha is clamp(63 - d + 0.5), which is 1 for d ≤ 62.5, 0 for d
            // ≥ 63.5, and a linear ramp in between.
            float r = size * 0.5f - 1f;
            float cx = size * 0.5f;
            float cy = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The + 0.5 measures from pixel centres, so the disc is symmetric about the
                    // texture centre at (64, 64).
                    float dx = x + 0.5f - cx;
                    float dy = y + 0.5f - cy;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(r - d + 0.5f);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return Sprite.Create(t, new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
