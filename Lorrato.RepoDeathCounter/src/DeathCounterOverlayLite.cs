/*
 * Draws a compact death-count scoreboard on its own screen-space canvas, built once in CreateUi
 * and then rebuilt by Render. Update polls twice a second and shows the panel only while the
 * overlay setting, the hotkey toggle and the lobby check all agree. It re-renders only when
 * Signature changes, meaning screen size, settings, revisions, the local id or the current page
 * slot. Before any text is assigned, WarmGlyphs asks the dynamic fonts for every character about
 * to be drawn. If a font atlas is rebuilt during that render, a second render a few frames later
 * clears every Text and marks it dirty, so the labels regenerate against the new atlas.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoDeathCounter
{
    /// <summary>
    /// A MonoBehaviour that owns every GameObject, texture, sprite and OS font it creates;
    /// OnDestroy releases them and unhooks its two event handlers.
    /// </summary>
    internal sealed class DeathCounterOverlayLite : MonoBehaviour
    {
        // Hidden Truck HUD/radar occupies the top-right corner and can overlap
        // taller scoreboards. Keep that free whenever the current height permits.
        private const float Margin = 20f;
        /// <summary>
        /// Y offset of the panel when the screen is at least 620 px tall; TopMargin falls back to
        /// Margin on smaller screens.
        /// </summary>
        private const float TruckHudSafeTop = 100f;
        private const float Padding = 12f;
        private const float ColumnGap = 8f;
        private const float RowGap = 4f;
        private const float PageSeconds = 8f;
        /// <summary>
        /// Upper bound on rows per column, even when the screen height would allow more.
        /// </summary>
        private const int PreferredRowsPerColumn = 10;
        private const int MaxColumnsPerPage = 2;

        private readonly Image[] columnBackground = new Image[MaxColumnsPerPage];
        private readonly Image[] countBackground = new Image[MaxColumnsPerPage];
        private readonly Image[] selfHighlight = new Image[MaxColumnsPerPage];
        private readonly Text[] names = new Text[MaxColumnsPerPage];
        private readonly Text[] counts = new Text[MaxColumnsPerPage];
        /// <summary>
        /// Characters already requested from the main font, keyed by size and style, so
        /// RequestNewGlyphs sends only characters not seen before.
        /// </summary>
        private readonly Dictionary<(int Size, FontStyle Style), HashSet<char>> requestedGlyphs = new Dictionary<(int, FontStyle), HashSet<char>>();
        /// <summary>
        /// One builder per column, reused across renders to collect the newline-separated names and
        /// counts.
        /// </summary>
        private readonly StringBuilder[] nameBuilders = { new StringBuilder(256), new StringBuilder(256) };
        private readonly StringBuilder[] countBuilders = { new StringBuilder(64), new StringBuilder(64) };
        private readonly StringBuilder glyphBuilder = new StringBuilder(256);
        private readonly TextGenerator measureGenerator = new TextGenerator();
        /// <summary>
        /// Truncated names keyed by font, text, size, style and whole-pixel width; FitName clears
        /// it entirely once it reaches 512 entries.
        /// </summary>
        private readonly Dictionary<(int FontID, string Name, int FontSize, FontStyle Style, int WidthPixels), string> fitCache = new Dictionary<(int, string, int, FontStyle, int), string>();
        /// <summary>
        /// Row index of the highlighted local player in each column, or -1 when that column has
        /// none.
        /// </summary>
        private readonly int[] selfRows = { -1, -1 };
        private KeyboardShortcut cachedToggleKey;

        private Canvas canvas;
        private Image panelImage, headerImage, awardImage, accentImage, totalImage, dividerImage;
        private Text titleText, subtitleText, awardLinesText, totalText, pageText;
        private Font font;
        private bool ownsFont;
        private Font awardFont;
        private bool ownsAwardFont;
        private Font totalFont;
        private bool ownsTotalFont;
        private Texture2D pixel;
        private Sprite sprite;
        private float nextPoll;
        /// <summary>
        /// Hash of the inputs from the last successful render; it only counts while hasSignature is
        /// true.
        /// </summary>
        private ulong lastSignature;
        private bool hasSignature;
        /// <summary>
        /// Set when a render must follow a font atlas rebuild; the next Update then renders with
        /// rebindText even if the signature is unchanged.
        /// </summary>
        private bool followupRenderPending;
        private bool isRendering;
        private bool atlasRebuiltDuringRender;
        private bool hotkeyVisible = true;
        /// <summary>
        /// Player count from the previous Render, which Signature reads to decide whether paging is
        /// active.
        /// </summary>
        private int renderedLineCount;

        private void Awake()
        {
            CreateUi();
            // The shortcut is cached and refreshed only through SettingChanged, so Update does not
            // read the config entry every frame.
            cachedToggleKey = Plugin.toggleKey.Value;
            Plugin.toggleKey.SettingChanged += OnToggleKeyChanged;
            Font.textureRebuilt += OnFontTextureRebuilt;
        }

        private void OnToggleKeyChanged(object sender, EventArgs e)
        {
            cachedToggleKey = Plugin.toggleKey.Value;
        }

        private void OnFontTextureRebuilt(Font rebuiltFont)
        {
            // Rebuilds of fonts this overlay does not use are ignored.
            if (rebuiltFont == null || (rebuiltFont != font && rebuiltFont != awardFont && rebuiltFont != totalFont)) return;
            // A rebuild caused by Render's own glyph requests is only flagged; Update schedules
            // the follow-up render after Render returns.
            if (isRendering)
            {
                atlasRebuiltDuringRender = true;
                return;
            }
            // Unity rebinds Text graphics near the end of the font callback.  Rendering
            // synchronously here would happen before that rebind and could overwrite a
            // new reusable buffer while its atlas is still draining into the old object.
            // Defer by a couple of frames only on this rare platform path; normal glyph
            // requests still render synchronously within the visible scoreboard cadence.
            if (canvas != null && canvas.enabled)
            {
                followupRenderPending = true;
                // Mathf.Min only pulls the poll earlier and never postpones a poll that is already
                // due.
                nextPoll = Mathf.Min(nextPoll, Time.unscaledTime + 0.02f);
            }
        }

        private void Update()
        {
            try
            {
                // A shortcut whose MainKey is None turns the hotkey off.
                if (cachedToggleKey.MainKey != KeyCode.None && cachedToggleKey.IsDown())
                {
                    hotkeyVisible = !hotkeyVisible;
                    // Clearing the signature and the poll time makes the next pass re-render
                    // immediately with the new visibility.
                    hasSignature = false;
                    nextPoll = 0f;
                }
                if (Time.unscaledTime < nextPoll) return;
                // Between these half-second polls the method does nothing except check the hotkey.
                nextPoll = Time.unscaledTime + 0.5f;
                bool shouldShow = Plugin.showOverlay.Value && hotkeyVisible && Plugin.IsInTruckLobby();
                // CreateUi is called again in case the canvas was destroyed; if it is still null
                // afterwards, nothing is drawn.
                if (canvas == null) CreateUi();
                if (canvas == null) return;
                if (canvas.enabled != shouldShow) canvas.enabled = shouldShow;
                // Forgetting the signature while hidden guarantees a fresh render the moment the
                // panel is shown again.
                if (!shouldShow) { hasSignature = false; followupRenderPending = false; return; }

                ulong signature = Signature();
                // When the inputs are unchanged and no atlas follow-up is waiting, the existing UI
                // is left untouched.
                if (hasSignature && signature == lastSignature && !followupRenderPending) return;
                bool rebindText = followupRenderPending;
                followupRenderPending = false;
                atlasRebuiltDuringRender = false;
                isRendering = true;
                // isRendering stays true only for the length of Render, so OnFontTextureRebuilt
                // can tell atlas rebuilds caused by this render from later ones.
                try { Render(rebindText); } finally { isRendering = false; }
                lastSignature = signature; hasSignature = true;
                // The follow-up is scheduled only after a normal render; a rebind render that
                // itself triggers a rebuild does not schedule another, so the two cannot loop.
                if (atlasRebuiltDuringRender && !rebindText)
                {
                    followupRenderPending = true;
                    nextPoll = Time.unscaledTime + 0.03f;
                }
            }
            catch (Exception ex)
            {
                Plugin.TrackerErr("[DeathCounter] Compact scoreboard refresh failed: " + ex);
                // After a failure the panel is hidden and the signature cleared, and the next poll
                // is pushed back three seconds so the error is not logged every half second.
                if (canvas != null) canvas.enabled = false; hasSignature = false;
                nextPoll = Time.unscaledTime + 3f;
            }
        }

        /// <summary>
        /// Folds the values below into a 64-bit xor-then-multiply hash (the FNV-1a pattern); the
        /// unchecked block lets the multiplication wrap around.
        /// </summary>
        private ulong Signature()
        {
            unchecked
            {
                ulong h = 1469598103934665603UL;
                void Add(int value) { h = (h ^ (uint)value) * 1099511628211UL; }
                void AddString(string value)
                {
                    if (value == null) { Add(-1); return; }
                    // Each string ends with a 0 and null strings add -1, so adjacent strings
                    // cannot merge into the same sequence.
                    foreach (char c in value) Add(c); Add(0);
                }
                Add(Screen.width); Add(Screen.height);
                GetPageCapacity(out int rowsPerColumn, out int maxColumns);
                // The page slot (time divided by PageSeconds) is hashed only when the last render
                // had more players than one page holds, so a paged board re-renders every 8
                // seconds and a board that fits one page stays unchanged.
                Add(renderedLineCount > rowsPerColumn * maxColumns ? Mathf.FloorToInt(Time.unscaledTime / PageSeconds) : 0);
                Add((int)Plugin.overlayCorner.Value); Add((int)Plugin.sortMode.Value);
                Add(Plugin.titleFontSize.Value); Add(Plugin.itemFontSize.Value);
                // Opacity is hashed in thousandths because the hash works only on integers.
                Add(Mathf.RoundToInt(Plugin.backgroundOpacity.Value * 1000f));
                Add(Plugin.showTotal.Value ? 1 : 0);
                Add(Plugin.highlightSelf.Value ? 1 : 0); Add(DeathCounterLocalization.IsJapanese() ? 1 : 0);
                if (Plugin.MvpInstalled) Add(Plugin.AwardRevision);
                Add(Plugin.UiRevision);
                AddString(Plugin.titleColorHex.Value); AddString(Plugin.itemColorHex.Value);
                AddString(Plugin.selfColorHex.Value); AddString(Plugin.GetLocalSteamId());
                return h;
            }
        }

        private static float TopMargin { get { return Screen.height < 620 ? Margin : TruckHudSafeTop; } }

        /// <summary>
        /// Works out rows per column and column count from the clamped font sizes and the screen
        /// size, using the same height formulas as Render. Example at 1920x1080 with item size 20,
        /// title size 24 and no awards: rowHeight 30, header 72, chrome 146, available
        /// 1080-100-20-146=814, so floor(818/34)=24 rows fit and 10 are used; width gives
        /// floor((1880-24+8)/248)=7 columns, capped at 2.
        /// </summary>
        private static void GetPageCapacity(out int rowsPerColumn, out int maxColumns)
        {
            int titleSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100), itemSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            float rowHeight = Mathf.Max(30f, itemSize + 10f), headerHeight = Mathf.Max(72f, titleSize + 46f), awardHeight = AwardHeight;
            float chrome = headerHeight + awardHeight + 74f, available = Screen.height - TopMargin - Margin - chrome;
            // Adding one RowGap to the available height accounts for n rows needing only n-1 gaps;
            // at least one row is always allowed.
            int heightAllowed = Mathf.Max(1, Mathf.FloorToInt((available + RowGap) / (rowHeight + RowGap)));
            rowsPerColumn = Mathf.Min(PreferredRowsPerColumn, heightAllowed);
            float availableScoreboardWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            // Each column needs at least 240 px plus a gap for this count, and at least one column
            // is always allowed.
            int widthAllowed = Mathf.Max(1, Mathf.FloorToInt((availableScoreboardWidth - Padding * 2f + ColumnGap) / (240f + ColumnGap)));
            maxColumns = Mathf.Min(MaxColumnsPerPage, widthAllowed);
        }

        /// <summary>
        /// True only when the award support is present, a level name exists and at least one of the
        /// MVP or reverse awards is set.
        /// </summary>
        private static bool HasAwards { get { return Plugin.MvpInstalled && !string.IsNullOrEmpty(Plugin.LastLevelAwardName) && (!string.IsNullOrEmpty(Plugin.LastMvpAward) || !string.IsNullOrEmpty(Plugin.LastReverseAward)); } }
        private static float AwardHeight
        {
            get
            {
                if (!HasAwards) return 0f;
                // The award box height grows with its content: 74 px with no score details, 90 px
                // with details, and 110 px when rankings are present.
                if (string.IsNullOrEmpty(Plugin.LastMvpRankings)) return string.IsNullOrEmpty(Plugin.LastMvpScoreDetails) ? 74f : 90f;
                return 110f;
            }
        }

        private void CreateUi()
        {
            if (canvas != null) return;
            // A rebuild after the canvas was destroyed frees the old texture and sprite first.
            if (sprite != null) Destroy(sprite); if (pixel != null) Destroy(pixel);
            // The OS font is created from the first of these family names found on the system;
            // only a font created here is destroyed later, which is what ownsFont records.
            font = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" }, 20);
            ownsFont = font != null;
            // The built-in fonts are fallbacks and are never destroyed; if none of them loads,
            // CreateUi throws and Update logs the failure.
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null) throw new InvalidOperationException("Unity built-in font unavailable");
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "DeathCounter compact UI pixel", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            // One white pixel is the sprite for every Image, and the Image colour supplies the
            // actual colour.
            pixel.SetPixel(0, 0, Color.white); pixel.Apply(false, true);
            sprite = Sprite.Create(pixel, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f)); sprite.name = "DeathCounter compact UI sprite";

            var canvasObject = new GameObject("DeathCounter Compact Canvas", typeof(RectTransform), typeof(Canvas));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            // The canvas starts disabled; Update enables it only when the overlay should be shown.
            // The high sorting order puts it above overlay canvases with a lower order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 32000; canvas.pixelPerfect = false; canvas.enabled = false;
            panelImage = MakeImage(canvasObject.transform, "Scoreboard panel", new Color(.025f, .03f, .04f, .94f));
            accentImage = MakeImage(panelImage.transform, "Red accent", new Color(.92f, .10f, .12f, 1f));
            headerImage = MakeImage(panelImage.transform, "Header", new Color(.065f, .075f, .095f, .98f));
            // The award box and its separate font exist only when the award support is present;
            // elsewhere the code checks awardImage and awardLinesText for null.
            if (Plugin.MvpInstalled)
            {
                awardImage = MakeImage(panelImage.transform, "Last level awards", new Color(.12f, .11f, .085f, .98f));
                awardLinesText = MakeText(awardImage.transform, "Last level award lines", TextAnchor.UpperLeft);
                // A separate font instance whose glyphs WarmGlyphs requests directly, outside the
                // requestedGlyphs bookkeeping that covers only the main font.
                awardFont = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" }, 20);
                ownsAwardFont = awardFont != null;
                if (awardFont == null) awardFont = font;
                awardLinesText.font = awardFont;
                awardLinesText.supportRichText = true;
            }
            titleText = MakeText(panelImage.transform, "Title", TextAnchor.MiddleLeft, FontStyle.Bold);
            subtitleText = MakeText(panelImage.transform, "Player count", TextAnchor.MiddleLeft);
            totalImage = MakeImage(panelImage.transform, "Total badge", new Color(.48f, .045f, .065f, .96f));
            totalText = MakeText(totalImage.transform, "Total text", TextAnchor.MiddleCenter, FontStyle.Bold);
            // The total badge likewise gets its own font instance, which falls back to the main
            // font when creation fails.
            totalFont = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" }, 20);
            ownsTotalFont = totalFont != null;
            if (totalFont == null) totalFont = font;
            totalText.font = totalFont;
            dividerImage = MakeImage(panelImage.transform, "Page divider", new Color(1, 1, 1, .14f));
            pageText = MakeText(panelImage.transform, "Page text", TextAnchor.MiddleCenter);
            // Both column slots are always created; Render hides the second one when a page uses a
            // single column.
            for (int i = 0; i < MaxColumnsPerPage; i++)
            {
                columnBackground[i] = MakeImage(panelImage.transform, "Player column " + i, new Color(1, 1, 1, .055f));
                selfHighlight[i] = MakeImage(columnBackground[i].transform, "Self highlight " + i, new Color(1, .65f, .05f, .13f));
                countBackground[i] = MakeImage(columnBackground[i].transform, "Count strip " + i, new Color(.48f, .045f, .065f, .85f));
                names[i] = MakeText(columnBackground[i].transform, "Player names " + i, TextAnchor.UpperLeft);
                counts[i] = MakeText(countBackground[i].transform, "Death counts " + i, TextAnchor.UpperRight, FontStyle.Bold);
                names[i].supportRichText = true; counts[i].supportRichText = true;
            }
        }

        private Image MakeImage(Transform parent, string name, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            obj.transform.SetParent(parent, false);
            // raycastTarget is off so the overlay never catches pointer input meant for the game.
            var image = obj.GetComponent<Image>(); image.sprite = sprite; image.color = color; image.raycastTarget = false; return image;
        }

        private Text MakeText(Transform parent, string name, TextAnchor alignment, FontStyle style = FontStyle.Normal)
        {
            var obj = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            obj.transform.SetParent(parent, false);
            var label = obj.GetComponent<Text>(); label.font = font; label.fontStyle = style; label.fontSize = 20;
            // Text is never wrapped horizontally; names are shortened beforehand by FitName, and
            // any extra lines are cut off at the bottom.
            label.alignment = alignment; label.horizontalOverflow = HorizontalWrapMode.Overflow; label.verticalOverflow = VerticalWrapMode.Truncate; label.raycastTarget = false;
            return label;
        }

        private void Render(bool rebindText)
        {
            // On a rebind render every label is emptied first, so assigning the text again counts
            // as a change and the labels are rebuilt from the refreshed atlas.
            if (rebindText) { titleText.text = ""; subtitleText.text = ""; totalText.text = ""; pageText.text = "";
                if (awardLinesText != null) awardLinesText.text = "";
                for (int i = 0; i < MaxColumnsPerPage; i++) { names[i].text = ""; counts[i].text = ""; } }
            var lines = Plugin.BuildSortedLines(); renderedLineCount = lines.Count;
            // The total is summed as a long so a large number of deaths cannot overflow an int.
            long total = 0; foreach (var line in lines) total += line.Deaths;
            int titleSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100), itemSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            // Glyphs are requested before any text is set, so any atlas rebuild happens inside
            // this render and sets atlasRebuiltDuringRender.
            WarmGlyphs(lines, titleSize, itemSize);
            Color titleColor = Plugin.ParseColor(Plugin.titleColorHex.Value, Color.red);
            Color bodyColor = Plugin.ParseColor(Plugin.itemColorHex.Value, Color.white);
            Color selfColor = Plugin.ParseColor(Plugin.selfColorHex.Value, bodyColor);
            // Each of the four corners splits into a horizontal and a vertical choice that control
            // where the panel is placed.
            bool right = Plugin.overlayCorner.Value == OverlayCorner.TopRight || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            bool bottom = Plugin.overlayCorner.Value == OverlayCorner.BottomLeft || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            float rowHeight = Mathf.Max(30f, itemSize + 10f), rowStride = rowHeight + RowGap, headerHeight = Mathf.Max(72f, titleSize + 46f), awardHeight = AwardHeight;
            float scoreboardWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            GetPageCapacity(out int maxRows, out int maxColumns);
            DeathCounterCore.CalculateOverlayPage(lines.Count, maxRows, maxColumns, Mathf.FloorToInt(Time.unscaledTime / PageSeconds), out int pageIndex, out int pageCount, out int renderedStart, out int renderedCount, out int columnsPerPage);
            // Columns may grow to 440 px when the award support is present and to 280 px
            // otherwise, but never beyond an equal share of the screen width; the next line sets a
            // floor of 140 px.
            float maxColumnWidth = Mathf.Min(Plugin.MvpInstalled ? 440f : 280f, (scoreboardWidth - Padding * 2f - ColumnGap * (columnsPerPage - 1)) / columnsPerPage);
            maxColumnWidth = Mathf.Max(140f, maxColumnWidth);
            // Rows are balanced across the page's columns: 13 players on 2 columns give 7 rows, so
            // the body is 7*34+18=256 px tall at item size 20.
            int rowsPerColumn = lines.Count == 0 ? 1 : Mathf.Max(1, Mathf.CeilToInt(renderedCount / (float)columnsPerPage));
            // An empty list still reserves a 52 px body for the centred no-players message.
            float bodyHeight = lines.Count == 0 ? 52 : rowsPerColumn * rowStride + 18f;
            float footerHeight = pageCount > 1 ? 28f : 0f;
            // Example: two 280 px columns give 24+560+8=592 px; in a right corner on a 1920 px
            // screen that puts x at 1920-592-20=1308.
            float width = Padding * 2f + columnsPerPage * maxColumnWidth + (columnsPerPage - 1) * ColumnGap;
            float height = headerHeight + awardHeight + 8f + bodyHeight + footerHeight + Padding;
            float x = right ? Screen.width - width - Margin : Margin; float y = bottom ? Screen.height - height - Margin : TopMargin;
            // The panel is kept at least 4 px inside the left and top screen edges, even when it
            // is taller or wider than the screen allows.
            SetRect(panelImage, Mathf.Max(4, x), Mathf.Max(4, y), width, height);
            // The configured opacity is clamped to 0.55–0.95, and the header is drawn slightly
            // more opaque than the panel.
            float opacity = Mathf.Clamp(Plugin.backgroundOpacity.Value, .55f, .95f);
            panelImage.color = new Color(.025f, .03f, .04f, opacity); headerImage.color = new Color(.065f, .075f, .095f, Mathf.Min(.95f, opacity + .06f));
            SetRect(accentImage, 0, 0, width, 3); SetRect(headerImage, 0, 3, width, headerHeight - 3);
            if (awardImage != null) awardImage.gameObject.SetActive(HasAwards);
            if (HasAwards && awardImage != null && awardLinesText != null)
            {
                awardImage.color = new Color(.12f, .11f, .085f, Mathf.Min(.95f, opacity + .04f));
                SetRect(awardImage, Padding, headerHeight + 4, width - Padding * 2f, awardHeight - 8f);
                float awardTextWidth = width - Padding * 2f - 16f;
                awardLinesText.fontSize = 14; awardLinesText.color = Color.white;
                string level = FitName(DeathCounterLocalization.LastLevelPrefix() + Plugin.LastLevelAwardName, awardLinesText, awardTextWidth);
                // The MVP line is measured at the label size of 14 but drawn at size 17, so its
                // width limit is scaled by 14/17 to match.
                string mvp = FitName(Plugin.LastMvpAward, awardLinesText, awardTextWidth * 14f / 17f);
                // Score details are fitted only when present, because FitName turns an empty
                // string into the unknown-player text.
                string scoreDetails = string.IsNullOrEmpty(Plugin.LastMvpScoreDetails) ? "" : FitName(DeathCounterLocalization.TopScoresPrefix() + Plugin.LastMvpScoreDetails, awardLinesText, awardTextWidth);
                string rankings = FitName(DeathCounterLocalization.NextPrefix() + Plugin.LastMvpRankings, awardLinesText, awardTextWidth);
                string reverse = FitName(Plugin.LastReverseAward, awardLinesText, awardTextWidth);
                awardLinesText.text = "<size=12><color=#C7CCD6>" + level + "</color></size>\n" +
                    "<size=17><color=#FFD64C><b>" + mvp + "</b></color></size>" +
                    (string.IsNullOrEmpty(scoreDetails) ? "" : "\n<size=13><color=#CDE0FF>" + scoreDetails + "</color></size>") +
                    (string.IsNullOrEmpty(Plugin.LastMvpRankings) ? "" : "\n<size=13><color=#C7CCD6>" + rankings + "</color></size>") +
                    "\n<size=14>" + reverse + "</size>";
                SetRect(awardLinesText, 8, 3, awardTextWidth, awardHeight - 15);
            }
            titleText.fontSize = titleSize; titleText.color = titleColor; titleText.text = DeathCounterLocalization.Title(); SetRect(titleText, Padding + 4, 8, width - Padding * 2f - 8, titleSize + 8);
            subtitleText.fontSize = Mathf.Clamp(itemSize - 7, 9, 16); subtitleText.color = new Color(.75f, .78f, .83f, 1);
            subtitleText.text = DeathCounterLocalization.SubtitleWithHotkey(lines.Count, cachedToggleKey.MainKey.ToString().ToUpperInvariant());
            // The badge takes at most 104 px or 36% of the panel width, and the subtitle is
            // narrowed to leave room for it when the total is shown.
            float badgeWidth = Mathf.Min(104f, width * .36f); SetRect(subtitleText, Padding + 4, headerHeight - 29, width - Padding * 2f - (Plugin.showTotal.Value ? badgeWidth + Padding : 0), 22);
            totalImage.gameObject.SetActive(Plugin.showTotal.Value);
            if (Plugin.showTotal.Value) { SetRect(totalImage, width - Padding - badgeWidth, headerHeight - 34, badgeWidth, 25); totalText.fontSize = Mathf.Clamp(itemSize - 3, 10, 23); totalText.color = Color.white; totalText.text = DeathCounterLocalization.TotalBadge(total); SetRect(totalText, 0, 0, badgeWidth, 25); }
            float bodyY = headerHeight + awardHeight + 8;
            nameBuilders[0].Clear(); nameBuilders[1].Clear(); countBuilders[0].Clear(); countBuilders[1].Clear();
            selfRows[0] = selfRows[1] = -1;
            // The self colour is converted to hex without alpha so it can be placed inside a
            // rich-text color tag.
            string localSteamId = Plugin.GetLocalSteamId(); string selfHex = ColorUtility.ToHtmlStringRGB(selfColor);
            // The count strip scales with the item size within 42–74 px; names get the rest of the
            // column minus 28 px of insets.
            float countWidth = Mathf.Clamp(itemSize * 2.35f, 42f, 74f), nameWidth = maxColumnWidth - countWidth - 28f;
            for (int i = 0; i < MaxColumnsPerPage; i++)
            {
                names[i].fontSize = itemSize;
            }
            for (int p = 0; p < renderedCount; p++)
            {
                var line = lines[renderedStart + p];
                // Players fill each column from top to bottom before moving to the next. With 7
                // rows, p=9 lands in column 1, row 2; because rowsPerColumn is rounded up, the
                // column index stays below columnsPerPage.
                int column = p / rowsPerColumn, row = p % rowsPerColumn;
                if (row > 0) { nameBuilders[column].Append('\n'); countBuilders[column].Append('\n'); }
                bool self = Plugin.highlightSelf.Value && line.SteamId == localSteamId;
                // If more than one entry matches the local id, the last one in a column decides
                // where the highlight goes.
                if (self) selfRows[column] = row;
                // Angle brackets in player names are replaced with similar-looking characters so a
                // name cannot open rich-text tags in the label.
                string safeName = line.Name.Replace('<', '‹').Replace('>', '›');
                // The 20 px taken from the local player's width makes room for the star prefix.
                string visibleName = FitName(safeName, names[column], nameWidth - (self ? 20f : 0f));
                if (self) { nameBuilders[column].Append("<color=#").Append(selfHex).Append("><b>★ ").Append(visibleName).Append("</b></color>"); countBuilders[column].Append("<color=#").Append(selfHex).Append(">").Append(line.Deaths).Append("</color>"); }
                else { nameBuilders[column].Append(visibleName); countBuilders[column].Append(line.Deaths); }
            }
            for (int column = 0; column < MaxColumnsPerPage; column++)
            {
                bool columnVisible = column < columnsPerPage;
                columnBackground[column].gameObject.SetActive(columnVisible); if (!columnVisible) continue;
                float columnX = Padding + column * (maxColumnWidth + ColumnGap);
                SetRect(columnBackground[column], columnX, bodyY, maxColumnWidth, bodyHeight);
                bool hasRows = lines.Count > 0;
                countBackground[column].gameObject.SetActive(hasRows);
                // The count strip sits at the right edge of the column, 8 px in from the border.
                if (hasRows) SetRect(countBackground[column], maxColumnWidth - countWidth - 8, RowGap, countWidth, bodyHeight - 8);
                bool selfOnThisColumn = selfRows[column] >= 0;
                selfHighlight[column].gameObject.SetActive(selfOnThisColumn);
                // The highlight assumes row n starts at n*rowStride, which the line spacing set
                // below makes the text follow.
                if (selfOnThisColumn) SetRect(selfHighlight[column], 0, selfRows[column] * rowStride, maxColumnWidth, rowHeight);
                names[column].fontSize = itemSize; names[column].color = bodyColor;
                counts[column].fontSize = itemSize; counts[column].color = Color.white;
                // This is the font's line height scaled to the item size. The spacing below
                // stretches it to rowStride; for example, a 23 px line against a 34 px stride
                // gives a spacing of about 1.48.
                float renderedLineHeight = Mathf.Max(1f, (float)font.lineHeight * itemSize / Mathf.Max(1, font.fontSize));
                float rowScale = rowStride / renderedLineHeight;
                names[column].lineSpacing = rowScale; counts[column].lineSpacing = rowScale;
                names[column].text = hasRows ? nameBuilders[column].ToString() : DeathCounterLocalization.NoPlayersYet();
                names[column].alignment = hasRows ? TextAnchor.UpperLeft : TextAnchor.MiddleCenter;
                counts[column].text = hasRows ? countBuilders[column].ToString() : "";
                if (hasRows)
                {
                    SetRect(names[column], Padding, 6f, nameWidth, bodyHeight - 8);
                    SetRect(counts[column], 4, 2f, countWidth - 8, bodyHeight - 8);
                }
                else SetRect(names[column], 4f, 0f, maxColumnWidth - 8, bodyHeight);
            }
            // The divider and page text appear only when the players take more than one page.
            dividerImage.gameObject.SetActive(pageCount > 1); pageText.gameObject.SetActive(pageCount > 1);
            if (pageCount > 1)
            {
                float footerY = bodyY + bodyHeight + 7;
                SetRect(dividerImage, Padding, footerY, width - Padding * 2f, 1);
                pageText.fontSize = Mathf.Clamp(itemSize - 7, 9, 16); pageText.color = new Color(.75f, .78f, .83f, 1);
                // The footer gives a 1-based page number and a 1-based player range, for example
                // players 21 to 25 of 25 on page 2.
                pageText.text = DeathCounterLocalization.PageFooter(pageIndex + 1, pageCount, renderedStart + 1, renderedStart + renderedCount, lines.Count); SetRect(pageText, Padding, footerY + 3, width - Padding * 2f, Margin);
            }
            // After a rebind render, marking each visible label dirty forces its mesh to be
            // rebuilt against the current font texture.
            if (rebindText)
            {
                titleText.SetAllDirty();
                subtitleText.SetAllDirty();
                totalText.SetAllDirty();
                if (HasAwards && awardLinesText != null) awardLinesText.SetAllDirty();
                for (int i = 0; i < columnsPerPage; i++) { names[i].SetAllDirty(); counts[i].SetAllDirty(); }
                if (pageCount > 1) pageText.SetAllDirty();
            }
        }

        /// <summary>
        /// Returns the name unchanged when it fits the width; otherwise returns the longest prefix
        /// that fits with "..." after it. Null or empty names become the localized unknown-player
        /// text.
        /// </summary>
        private string FitName(string name, Text label, float width)
        {
            if (string.IsNullOrEmpty(name)) return DeathCounterLocalization.UnknownPlayer();
            int fontID = label.font != null ? label.font.GetInstanceID() : 0;
            // The width is rounded down to whole pixels for the cache key, so widths that differ
            // only by a fraction of a pixel share one cached entry.
            int widthPixels = Mathf.Max(1, Mathf.FloorToInt(width));
            var key = (fontID, name, label.fontSize, label.fontStyle, widthPixels); // tuple: 値比較
            string cached; if (fitCache.TryGetValue(key, out cached)) return cached;
            if (fitCache.Count >= 512) fitCache.Clear();
            // Measuring ignores rich text and wrapping, so the measured width is the raw
            // single-line width of the text.
            var settings = label.GetGenerationSettings(Vector2.zero); settings.richText = false; settings.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The generator returns a width scaled by pixelsPerUnit; dividing by it brings the
            // width back to layout units, and the floor of .001 prevents division by zero.
            float scale = Mathf.Max(.001f, label.pixelsPerUnit);
            if (measureGenerator.GetPreferredWidth(name, settings) / scale <= width) { fitCache[key] = name; return name; }
            const string suffix = "...";
            // Binary search over prefix lengths from 1 to Length-1. best starts at 1, so even a
            // name where no prefix fits still becomes its first character plus "...".
            int low = 1, high = name.Length - 1, best = 1;
            while (low <= high)
            {
                int count = low + (high - low >> 1);
                // Trailing spaces are trimmed before the suffix is added, so a cut never leaves a
                // space in front of the dots.
                string candidate = name.Substring(0, count).TrimEnd() + suffix;
                if (measureGenerator.GetPreferredWidth(candidate, settings) / scale <= width)
                {
                    best = count; low = count + 1;
                }
                else high = count - 1;
            }
            string result = name.Substring(0, best).TrimEnd() + suffix;
            fitCache[key] = result;
            return result;
        }

        private void WarmGlyphs(List<(string SteamId, string Name, int Deaths)> lines, int titleSize, int itemSize)
        {
            // Only dynamic fonts build their atlas on demand; static fonts need no requests.
            if (font == null || !font.dynamic) return;
            glyphBuilder.Clear();
            // A fixed set of symbols, digits and localized labels is requested together with every
            // player name, at item size in both normal and bold.
            glyphBuilder.Append("★ ... ‹› 0123456789 記録なし 不明なプレイヤー");
            foreach (var line in lines) glyphBuilder.Append(' ').Append(line.Name);
            string glyphText = glyphBuilder.ToString();
            RequestNewGlyphs(glyphText, itemSize, FontStyle.Normal);
            RequestNewGlyphs(glyphText, itemSize, FontStyle.Bold);
            if (HasAwards)
            {
                string awardGlyphText = "LAST LEVEL / TOP SCORES NEXT MVP OOPS CHAMP PTS SETBACK 前回レベル 主な貢献 次点 価値回収 戦闘 補助 アイテム確保 妨害 ミス大賞 Pt ・ " + Plugin.LastLevelAwardName + Plugin.LastMvpAward + Plugin.LastReverseAward + Plugin.LastMvpScoreDetails + Plugin.LastMvpRankings;
                Font awardGlyphFont = awardFont ?? font;
                // These sizes and styles match the size tags used in the award text in Render: 12,
                // 13 and 14 normal, and 17 bold.
                awardGlyphFont.RequestCharactersInTexture(awardGlyphText, 12, FontStyle.Normal);
                awardGlyphFont.RequestCharactersInTexture(awardGlyphText, 13, FontStyle.Normal);
                awardGlyphFont.RequestCharactersInTexture(awardGlyphText, 14, FontStyle.Normal);
                awardGlyphFont.RequestCharactersInTexture(awardGlyphText, 17, FontStyle.Bold);
            }
            RequestNewGlyphs("PLAYER DEATHS 死亡回数", titleSize, FontStyle.Bold);
            // The size here repeats the clamp Render uses for the subtitle and page footer, so the
            // glyphs are stored at exactly the size that is drawn.
            RequestNewGlyphs("0123456789 PLAYERS  |  人参加中 非表示 ページ / -" + cachedToggleKey.MainKey.ToString().ToUpperInvariant() + " HIDE", Mathf.Clamp(itemSize - 7, 9, 16), FontStyle.Normal);
            (totalFont ?? font).RequestCharactersInTexture("TOTAL 合計  0123456789", Mathf.Clamp(itemSize - 3, 10, 23), FontStyle.Bold);
        }

        // Dynamic-font atlases accumulate per size. `HashSet<char>.Add` returns true
        // only for a character not already requested at this size/style, so the
        // common steady-state frame issues no atlas work.
        private void RequestNewGlyphs(string characters, int size, FontStyle style)
        {
            // The early exits mean that on most renders the method only runs Contains checks and
            // makes no atlas request.
            if (font == null || !font.dynamic) return;
            var sizeKey = (size, style);
            HashSet<char> requested;
            if (!requestedGlyphs.TryGetValue(sizeKey, out requested)) { requested = new HashSet<char>(); requestedGlyphs[sizeKey] = requested; }
            bool hasNewGlyph = false;
            // A quick scan for any unseen character avoids clearing and rebuilding the shared
            // glyphBuilder when everything is already known.
            for (int i = 0; i < characters.Length; i++) if (!requested.Contains(characters[i])) { hasNewGlyph = true; break; }
            if (!hasNewGlyph) return;
            glyphBuilder.Clear();
            // HashSet.Add both records each character and removes repeats, so each new character
            // is requested once.
            for (int i = 0; i < characters.Length; i++) { char c = characters[i]; if (requested.Add(c)) glyphBuilder.Append(c); }
            if (glyphBuilder.Length == 0) return;
            font.RequestCharactersInTexture(glyphBuilder.ToString(), size, style);
        }


        /// <summary>
        /// Places a Graphic with the same top-left rules as the RectTransform overload below.
        /// </summary>
        private static void SetRect(Graphic graphic, float x, float y, float width, float height) { SetRect(graphic.rectTransform, x, y, width, height); }
        private static void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchor and pivot sit at the parent's top-left corner, and y is negated so positive
            // values measure downward from that corner.
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.pivot = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(width, height);
        }
        private void OnDestroy()
        {
            // Font.textureRebuilt is a static event, so the handler must be removed or the event
            // keeps a reference to this destroyed component.
            Font.textureRebuilt -= OnFontTextureRebuilt;
            if (Plugin.toggleKey != null) Plugin.toggleKey.SettingChanged -= OnToggleKeyChanged;
            if (sprite != null) Destroy(sprite); if (pixel != null) Destroy(pixel);
            // Only fonts this component created are destroyed; the shared built-in fallbacks are
            // left alone.
            if (ownsTotalFont && totalFont != null) Destroy(totalFont);
            if (ownsAwardFont && awardFont != null) Destroy(awardFont);
            if (ownsFont && font != null) Destroy(font);
        }
    }
}
