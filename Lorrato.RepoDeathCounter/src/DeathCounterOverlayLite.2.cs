/*
 * Draws a compact death-count scoreboard on its own screen-space canvas, shown only while the
 * overlay setting, the hotkey toggle and Plugin.IsInTruckLobby() all allow it. Update polls every
 * half second and builds a hash of screen size, current page, display settings and revision
 * counters; Render runs only when that hash changes or a follow-up pass is pending. Render takes
 * the sorted rows from Plugin.BuildSortedLines, gets the page slice from
 * DeathCounterCore.CalculateOverlayPage, and lays out the header, optional award block, up to two
 * player columns and a page footer. Glyphs are requested from the dynamic fonts before text is
 * assigned, and a per-size cache keeps each character from being requested twice. The canvas,
 * texture, sprite and any OS fonts it creates are built in CreateUi and released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoDeathCounter
{
    internal sealed class DeathCounterOverlayLite : MonoBehaviour
    {
        /// <summary>
        /// Layout values are in screen pixels. Margin is also used as the footer text height and as
        /// the space kept for the self-row star prefix.
        /// </summary>
        const float Margin = 20f;
        /// <summary>
        /// Top offset used on screens at least 620 pixels tall, keeping the panel below the game's
        /// top HUD; see TopMargin.
        /// </summary>
        const float TruckHudSafeTop = 100f;
        const float Padding = 12f;
        const float ColumnGap = 8f;
        const float RowGap = 4f;
        /// <summary>
        /// Each page stays for this many seconds, because the page index is derived from
        /// Time.unscaledTime divided by this value.
        /// </summary>
        const float PageSeconds = 8f;
        /// <summary>
        /// Upper limit on rows per column even when the screen could fit more; GetPageCapacity can
        /// lower it further on short screens.
        /// </summary>
        const int PreferredRowsPerColumn = 10;
        /// <summary>
        /// Also sets the length of every per-column array below, so the layout never makes more
        /// columns than this.
        /// </summary>
        const int MaxColumnsPerPage = 2;

        Canvas canvas;
        Image panelImage, headerImage, awardImage, accentImage, totalImage, dividerImage;
        Text titleText, subtitleText, awardLinesText, totalText, pageText;
        /// <summary>
        /// Per-column UI pieces, indexed by display column 0 or 1, all built once in CreateUi and
        /// then shown, hidden or moved by Render.
        /// </summary>
        readonly Image[] columnBackground = new Image[MaxColumnsPerPage];
        readonly Image[] countBackground = new Image[MaxColumnsPerPage];
        readonly Image[] selfHighlight = new Image[MaxColumnsPerPage];
        readonly Text[] names = new Text[MaxColumnsPerPage];
        readonly Text[] counts = new Text[MaxColumnsPerPage];
        bool hotkeyVisible = true;
        Font font, awardFont, totalFont;
        /// <summary>
        /// True only when the matching font came from CreateDynamicFontFromOSFont. A shared
        /// built-in font or a reused main font is never destroyed in OnDestroy.
        /// </summary>
        bool ownsFont, ownsAwardFont, ownsTotalFont;
        Texture2D pixel;
        Sprite sprite;
        /// <summary>
        /// Next unscaled time at which Update does real work. Setting it to 0 makes the same frame
        /// go ahead.
        /// </summary>
        float nextPoll;
        /// <summary>
        /// lastSignature/hasSignature hold the hash of the last render. followupRenderPending asks
        /// for one more render with cleared text. renderedLineCount is the row count from the last
        /// Render and is read by Signature to decide whether paging is active.
        /// </summary>
        ulong lastSignature; bool hasSignature; bool followupRenderPending; int renderedLineCount;
        /// <summary>
        /// Characters already requested from the main font, keyed by font size and style, so
        /// RequestNewGlyphs only asks for characters it has not asked for before.
        /// </summary>
        readonly Dictionary<(int, FontStyle), HashSet<char>> requestedGlyphs =
            new Dictionary<(int, FontStyle), HashSet<char>>();

        void Awake()
        {
            CreateUi();
        }

        void Update()
        {
            try
            {
                // Flipping the hotkey state also clears the signature and the poll timer, so the
                // check below goes ahead in the same frame and the change shows at once.
                if (Plugin.toggleKey.Value.IsDown())
                {
                    hotkeyVisible = !hotkeyVisible;
                    hasSignature = false;
                    nextPoll = 0f;
                }
                if (Time.unscaledTime < nextPoll)
                {
                    return;
                }
                // Throttles the rest of Update to twice a second. The follow-up pass below
                // shortens this to 0.05 s.
                nextPoll = Time.unscaledTime + 0.5f;
                bool visible = Plugin.showOverlay.Value && hotkeyVisible && Plugin.IsInTruckLobby();
                // The canvas can be destroyed from outside, for example together with its parent,
                // so it is rebuilt here. The second null check covers a rebuild that still left no
                // canvas.
                if (canvas == null)
                {
                    CreateUi();
                }
                if (canvas == null)
                {
                    return;
                }
                if (canvas.enabled != visible)
                {
                    canvas.enabled = visible;
                }
                if (!visible)
                {
                    // Forgetting the signature while hidden makes the first visible poll always
                    // render, even if nothing it hashes has changed.
                    hasSignature = false;
                    followupRenderPending = false;
                    return;
                }
                ulong signature = Signature();
                // A pending follow-up renders even when the hash is unchanged. In that case Render
                // gets rebind=true and clears every Text first.
                bool contentChanged = !hasSignature || signature != lastSignature;
                if (!contentChanged && !followupRenderPending)
                {
                    return;
                }
                bool rebind = followupRenderPending;
                followupRenderPending = false;
                Render(rebind);
                lastSignature = signature;
                hasSignature = true;
                if (contentChanged && font != null && font.dynamic)
                {
                    // Unity often rasterizes newly requested dynamic glyphs on
                    // the next frame; first characters from OS font fallback can
                    // remain blank until this second binding pass.
                    followupRenderPending = true;
                    nextPoll = Time.unscaledTime + 0.05f;
                }
            }
            catch (Exception exception)
            {
                Plugin.TrackerErr("[DeathCounter] Compact scoreboard refresh failed: " + exception);
                if (canvas != null)
                {
                    canvas.enabled = false;
                }
                hasSignature = false;
                nextPoll = Time.unscaledTime + 3.0f;
            }
        }

        /// <summary>
        /// Hashes everything that changes the look of the overlay: screen size, page index, corner,
        /// sort mode, sizes, opacity, toggles, language, colour strings, local Steam id and the
        /// revision counters. Each value is mixed in with XOR and then a multiply. Player names and
        /// death counts are not hashed, so a change to them only shows once one of these hashed
        /// values changes.
        /// </summary>
        ulong Signature()
        {
            ulong hash = 1469598103934665603UL;
            void Add(int value) { hash = (hash ^ (uint)value) * 1099511628211UL; }
            // A null string hashes as -1, and each other string ends with a 0. This keeps null
            // apart from empty, and keeps adjacent strings such as "ab"+"c" and "a"+"bc" apart.
            void AddString(string value)
            {
                if (value == null)
                {
                    Add(-1);
                    return;
                }
                foreach (char c in value)
                {
                    Add(c);
                }
                Add(0);
            }
            GetPageCapacity(out int rowsPerColumn, out int maxColumns);
            int rowsPerPage = maxColumns * rowsPerColumn;
            // With paging active the raw page number changes every 8 s, for example floor(17.3 /
            // 8) = 2, and that forces a re-render. With everything on one page it stays 0, so time
            // alone never causes a redraw. renderedLineCount comes from the previous Render, so a
            // new page count is noticed one render later.
            int page = renderedLineCount > rowsPerPage
                ? Mathf.FloorToInt(Time.unscaledTime / PageSeconds)
                : 0;
            Add(Screen.width);
            Add(Screen.height);
            Add(page);
            Add((int)Plugin.overlayCorner.Value);
            Add((int)Plugin.sortMode.Value);
            Add(Plugin.titleFontSize.Value);
            Add(Plugin.itemFontSize.Value);
            // Opacity is scaled to thousandths, so changes smaller than 0.001 do not trigger a
            // redraw.
            Add(Mathf.RoundToInt(Plugin.backgroundOpacity.Value * 1000f));
            Add(Plugin.showTotal.Value ? 1 : 0);
            Add(Plugin.highlightSelf.Value ? 1 : 0);
            Add(DeathCounterLocalization.IsJapanese() ? 1 : 0);
            // The award revision counts only when the MVP integration is present, matching the
            // only case in which award UI exists.
            if (Plugin.MvpInstalled) Add(Plugin.AwardRevision);
            Add(Plugin.UiRevision);
            AddString(Plugin.titleColorHex.Value);
            AddString(Plugin.itemColorHex.Value);
            AddString(Plugin.selfColorHex.Value);
            AddString(Plugin.GetLocalSteamId()); // marks the self-row display only
            return hash;
        }

        /// <summary>
        /// Short screens (under 620 px) drop the HUD-safe offset and use the plain 20 px margin, so
        /// there is room for rows.
        /// </summary>
        static float TopMargin => Screen.height < 620 ? Margin : TruckHudSafeTop;

        /// <summary>
        /// Works out how many rows fit per column and how many columns fit on screen, using the
        /// same row and header heights as Render. Example at 1920x1080 with item size 20 and title
        /// size 24 and no awards: rowHeight 30, header 72, space 1080-100-20-72-0-74 = 814, rows
        /// floor(818/34) = 24, then capped to 10. Columns floor((1880-24+8)/248) = 7, capped to 2.
        /// </summary>
        static void GetPageCapacity(out int rowsPerColumn, out int maxColumns)
        {
            int titleSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100);
            int rowSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            float rowHeight = Mathf.Max(30f, rowSize + 10f);
            float headerHeight = Mathf.Max(72f, titleSize + 46f);
            float awardHeight = AwardHeight;
            // Fixed height kept for the list padding and the page footer, which are not part of
            // the row count.
            float reservedTile = 74f;
            float availableRowsHeight = Screen.height - TopMargin - Margin
                - headerHeight - awardHeight - reservedTile;
            // Adding one RowGap to the space accounts for the last row, which has no gap below it.
            // At least one row and one column are always returned, even on tiny screens.
            int rowsFit = Mathf.Max(1, Mathf.FloorToInt(
                (availableRowsHeight + RowGap)
                / (rowHeight + RowGap)));
            rowsPerColumn = Mathf.Min(PreferredRowsPerColumn, rowsFit);
            float availableWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            float minimumColumnWidth = 240f;
            int columnsFit = Mathf.Max(1, Mathf.FloorToInt(
                (availableWidth - Padding * 2f + ColumnGap)
                / (minimumColumnWidth + ColumnGap)));
            maxColumns = Mathf.Min(MaxColumnsPerPage, columnsFit);
        }

        /// <summary>
        /// The award block appears only with the MVP integration present, a level award name, and
        /// at least one of the MVP or reverse award strings.
        /// </summary>
        static bool HasAwards => Plugin.MvpInstalled
            && !string.IsNullOrEmpty(Plugin.LastLevelAwardName)
            && (!string.IsNullOrEmpty(Plugin.LastMvpAward)
                || !string.IsNullOrEmpty(Plugin.LastReverseAward));
        /// <summary>
        /// Height grows with content: 0 with no awards, 74 for label plus two award lines, 90 when
        /// score details add a line, and 110 whenever rankings are present.
        /// </summary>
        static float AwardHeight => !HasAwards ? 0f
            : string.IsNullOrEmpty(Plugin.LastMvpRankings) ? (string.IsNullOrEmpty(Plugin.LastMvpScoreDetails) ? 74f : 90f)
            : 110f;

        /// <summary>
        /// Builds the whole UI tree under this component, hidden at first. Nothing happens if a
        /// canvas already exists, so repeated calls from Update are cheap.
        /// </summary>
        void CreateUi()
        {
            if (canvas != null)
            {
                return;
            }
            // A rebuild after the canvas was destroyed frees the old texture and sprite first.
            if (sprite != null)
            {
                Destroy(sprite);
            }
            if (pixel != null)
            {
                Destroy(pixel);
            }
            // Tries OS fonts with Japanese coverage first, then Unity's built-in fonts. It throws
            // if none exist, and the exception ends up in Update's handler when called from there.
            font = Font.CreateDynamicFontFromOSFont(
                new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" },
                20);
            ownsFont = font != null;
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            if (font == null)
            {
                throw new InvalidOperationException("Unity built-in font unavailable");
            }
            // A single white pixel serves as the sprite for every Image. Each panel gets its look
            // only from its tint colour.
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                name = "DeathCounter compact UI pixel",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply(false, true);
            sprite = Sprite.Create(
                pixel,
                new Rect(0f, 0f, 1f, 1f),
                new Vector2(0.5f, 0.5f));
            sprite.name = "DeathCounter compact UI sprite";

            GameObject root = new GameObject(
                "DeathCounter Compact Canvas",
                typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay canvas above overlay canvases with lower
            // order. The canvas starts disabled until Update finds it visible.
            canvas.sortingOrder = 32000;
            canvas.pixelPerfect = false;
            canvas.enabled = false;

            panelImage = MakeImage(root.transform, "Scoreboard panel", new Color(0.025f, 0.03f, 0.04f, 0.94f));
            accentImage = MakeImage(panelImage.transform, "Red accent", new Color(0.92f, 0.1f, 0.12f, 1f));
            headerImage = MakeImage(panelImage.transform, "Header", new Color(0.065f, 0.075f, 0.095f, 0.98f));
            // Award objects are made only if the MVP integration is present at build time.
            // Otherwise awardImage and awardLinesText stay null, and Render checks for that.
            if (Plugin.MvpInstalled)
            {
                awardImage = MakeImage(panelImage.transform, "Last level awards", new Color(0.12f, 0.11f, 0.085f, 0.98f));
                awardLinesText = MakeText(awardImage.transform, "Last level award lines", TextAnchor.UpperLeft);
                // The award lines get their own dynamic font instance, falling back to the shared
                // main font. This keeps their glyph requests in several sizes apart from the main
                // font.
                awardFont = Font.CreateDynamicFontFromOSFont(
                    new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" },
                    20);
                ownsAwardFont = awardFont != null;
                if (awardFont == null) awardFont = font;
                awardLinesText.font = awardFont;
                awardLinesText.supportRichText = true;
            }
            titleText = MakeText(panelImage.transform, "Title", TextAnchor.MiddleLeft, FontStyle.Bold);
            subtitleText = MakeText(panelImage.transform, "Player count", TextAnchor.MiddleLeft);
            totalImage = MakeImage(panelImage.transform, "Total badge", new Color(0.48f, 0.045f, 0.065f, 0.96f));
            totalText = MakeText(totalImage.transform, "Total text", TextAnchor.MiddleCenter, FontStyle.Bold);
            // The total badge also gets its own font, with the same fallback to the main font.
            totalFont = Font.CreateDynamicFontFromOSFont(
                new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" },
                20);
            ownsTotalFont = totalFont != null;
            if (totalFont == null) totalFont = font;
            totalText.font = totalFont;
            dividerImage = MakeImage(panelImage.transform, "Page divider", new Color(1f, 1f, 1f, 0.14f));
            pageText = MakeText(panelImage.transform, "Page text", TextAnchor.MiddleCenter);

            // Each column nests its highlight, count strip and names under the column background,
            // and the counts under the strip, so Render positions them relative to their parent.
            for (int i = 0; i < MaxColumnsPerPage; i++)
            {
                columnBackground[i] = MakeImage(panelImage.transform, "Player column " + i, new Color(1f, 1f, 1f, 0.055f));
                selfHighlight[i] = MakeImage(columnBackground[i].transform, "Self highlight " + i, new Color(1f, 0.65f, 0.05f, 0.13f));
                countBackground[i] = MakeImage(columnBackground[i].transform, "Count strip " + i, new Color(0.48f, 0.045f, 0.065f, 0.85f));
                names[i] = MakeText(columnBackground[i].transform, "Player names " + i, TextAnchor.UpperLeft);
                counts[i] = MakeText(countBackground[i].transform, "Death counts " + i, TextAnchor.UpperRight, FontStyle.Bold);
                names[i].supportRichText = true;
                counts[i].supportRichText = true;
            }
        }

        /// <summary>
        /// Makes a tinted Image from the shared white sprite. raycastTarget is off so the overlay
        /// never takes UI pointer hits.
        /// </summary>
        Image MakeImage(Transform parent, string name, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Text starts at size 20 in the main font. Horizontal overflow is allowed because FitName
        /// shortens strings to the width that is needed, and vertical overflow is truncated at the
        /// rect's height.
        /// </summary>
        Text MakeText(Transform parent, string name, TextAnchor alignment, FontStyle style = FontStyle.Normal)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = font;
            text.fontStyle = style;
            text.fontSize = 20;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Rebuilds every text and rectangle from the current data and settings. With rebindText
        /// set, it first empties every Text so their content is set again from scratch in the same
        /// pass. This is the follow-up render Update requests after new glyphs.
        /// </summary>
        void Render(bool rebindText)
        {
            if (rebindText)
            {
                titleText.text = "";
                subtitleText.text = "";
                totalText.text = "";
                pageText.text = "";
                if (awardLinesText != null) awardLinesText.text = "";
                for (int c = 0; c < MaxColumnsPerPage; c++)
                {
                    names[c].text = "";
                    counts[c].text = "";
                }
            }
            List<(string SteamId, string Name, int Deaths)> lines = Plugin.BuildSortedLines();
            renderedLineCount = lines.Count;
            // Deaths are summed into a long so that many large counts cannot overflow an int
            // total.
            long total = 0;
            foreach ((_, _, int deaths) in lines) total += deaths;
            int titleSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100);
            int rowSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            // Glyphs are requested before any FitName call or text assignment, so measuring and
            // drawing use characters already added to the font texture.
            WarmGlyphs(lines, titleSize, rowSize);
            Color titleColor = Plugin.ParseColor(Plugin.titleColorHex.Value, Color.red);
            Color rowColor = Plugin.ParseColor(Plugin.itemColorHex.Value, Color.white);
            // The self colour falls back to the row colour, not a fixed colour, when its hex
            // string does not parse.
            Color selfColor = Plugin.ParseColor(Plugin.selfColorHex.Value, rowColor);
            bool right = Plugin.overlayCorner.Value == OverlayCorner.TopRight
                || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            bool bottom = Plugin.overlayCorner.Value == OverlayCorner.BottomLeft
                || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            float rowHeight = Mathf.Max(30f, rowSize + 10f);
            float rowAdvance = rowHeight + RowGap;
            float headerHeight = Mathf.Max(72f, titleSize + 46f);
            float awardHeight = AwardHeight;
            float availableWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            GetPageCapacity(out int rowsPerColumn, out int maxColumns);
            // Paging itself is computed by DeathCounterCore. Here page is used as a count: the
            // footer appears only when it is above 1, and requestedPage+1 is shown as the current
            // page.
            DeathCounterCore.CalculateOverlayPage(
                lines.Count,
                rowsPerColumn,
                maxColumns,
                Mathf.FloorToInt(Time.unscaledTime / PageSeconds),
                out int requestedPage,
                out int page,
                out int offset,
                out int visibleCount,
                out int columns);
            // Columns share the width but are capped at 440 px with MVP awards (wider award text)
            // or 280 px without, and kept at least 140 px. Example: 1920 px wide with 2 columns
            // gives (1880-24-8)/2 = 924, so 280 is used and the panel is 24+560+8 = 592 px wide.
            float columnWidth = Mathf.Min(Plugin.MvpInstalled ? 440f : 280f, (availableWidth - Padding * 2f - ColumnGap * (columns - 1)) / columns);
            columnWidth = Mathf.Max(140f, columnWidth);
            // Visible rows are split evenly across columns, rounding up. With 13 visible and 2
            // columns that is 7 rows, so column 0 gets 7 and column 1 gets 6. An empty list still
            // sizes for one row.
            int rowsPerDisplayColumn = lines.Count == 0
                ? 1
                : Mathf.Max(1, Mathf.CeilToInt((float)visibleCount / columns));
            // An empty list gets a fixed 52 px area for the "no players" message. Otherwise the
            // height is rows times row advance plus 18 px of padding, for example 7*34+18 = 256.
            float listHeight = lines.Count == 0 ? 52f : rowsPerDisplayColumn * rowAdvance + 18f;
            float footerHeight = page > 1 ? 28f : 0f;
            float width = Padding * 2f + columns * columnWidth + (columns - 1) * ColumnGap;
            float height = headerHeight + awardHeight + 8f + listHeight + footerHeight + Padding;
            float screenX = right ? Screen.width - width - Margin : Margin;
            float screenTop = bottom ? Screen.height - height - Margin : TopMargin;
            // Clamping to 4 px keeps the panel's top-left on screen when the panel is larger than
            // the space left beside the margin.
            SetRect(panelImage, Mathf.Max(4f, screenX), Mathf.Max(4f, screenTop), width, height);
            // Opacity is held between 0.55 and 0.95, and the header and award backgrounds are
            // drawn slightly more opaque, capped at 0.95.
            float opacity = Mathf.Clamp(Plugin.backgroundOpacity.Value, 0.55f, 0.95f);
            panelImage.color = new Color(0.025f, 0.03f, 0.04f, opacity);
            headerImage.color = new Color(0.065f, 0.075f, 0.095f, Mathf.Min(0.95f, opacity + 0.06f));
            SetRect(accentImage, 0f, 0f, width, 3f);
            SetRect(headerImage, 0f, 3f, width, headerHeight - 3f);
            if (awardImage != null) awardImage.gameObject.SetActive(HasAwards);
            if (HasAwards && awardImage != null && awardLinesText != null)
            {
                awardImage.color = new Color(0.12f, 0.11f, 0.085f, Mathf.Min(0.95f, opacity + 0.04f));
                SetRect(awardImage, Padding, headerHeight + 4f, width - 24f, awardHeight - 8f);
                float awardWidth = width - 24f - 16f;
                awardLinesText.fontSize = 14;
                awardLinesText.color = Color.white;
                // Each award line is shortened to the block's width. FitName measures at the
                // label's size of 14, so the award name, drawn bold at 17, gets 14/17 of the width
                // to make up for the larger size.
                string awardLabel = FitName(DeathCounterLocalization.LastLevelPrefix() + Plugin.LastLevelAwardName, awardLinesText, awardWidth);
                string awardName = FitName(Plugin.LastMvpAward, awardLinesText, awardWidth * 14f / 17f);
                string scoreDetails = string.IsNullOrEmpty(Plugin.LastMvpScoreDetails)
                    ? "" : FitName(DeathCounterLocalization.TopScoresPrefix() + Plugin.LastMvpScoreDetails, awardLinesText, awardWidth);
                string rankings = FitName(DeathCounterLocalization.NextPrefix() + Plugin.LastMvpRankings, awardLinesText, awardWidth);
                string reverseName = FitName(Plugin.LastReverseAward, awardLinesText, awardWidth);
                // Rich-text sizes and colours are set per line. Score details and rankings lines
                // are added only when their strings are non-empty, which matches the heights
                // chosen in AwardHeight.
                awardLinesText.text = "<size=12><color=#C7CCD6>" + awardLabel + "</color></size>\n<size=17><color=#FFD64C><b>" + awardName + "</b></color></size>"
                    + (string.IsNullOrEmpty(scoreDetails) ? "" : "\n<size=13><color=#CDE0FF>" + scoreDetails + "</color></size>")
                    + (string.IsNullOrEmpty(Plugin.LastMvpRankings) ? "" : "\n<size=13><color=#C7CCD6>" + rankings + "</color></size>")
                    + "\n<size=14>" + reverseName + "</size>";
                SetRect(awardLinesText, 8f, 3f, awardWidth, awardHeight - 15f);
            }

            titleText.fontSize = titleSize;
            titleText.color = titleColor;
            titleText.text = DeathCounterLocalization.Title();
            SetRect(titleText, Padding + 4f, 8f, width - 24f - 8f, titleSize + 8f);

            subtitleText.fontSize = Mathf.Clamp(rowSize - 7, 9, 16);
            subtitleText.color = new Color(0.75f, 0.78f, 0.83f, 1f);
            subtitleText.text = DeathCounterLocalization.SubtitleWithHotkey(
                lines.Count,
                Plugin.toggleKey.Value.MainKey.ToString().ToUpperInvariant());
            // The total badge takes at most 104 px or 36% of the panel width, and the subtitle is
            // narrowed by that plus padding when the badge is shown.
            float totalWidth = Mathf.Min(104f, width * 0.36f);
            SetRect(subtitleText, Padding + 4f, headerHeight - 29f, width - 24f - (Plugin.showTotal.Value ? totalWidth + Padding : 0f), 22f);
            totalImage.gameObject.SetActive(Plugin.showTotal.Value);
            if (Plugin.showTotal.Value)
            {
                SetRect(totalImage, width - Padding - totalWidth, headerHeight - 34f, totalWidth, 25f);
                totalText.fontSize = Mathf.Clamp(rowSize - 3, 10, 23);
                totalText.color = Color.white;
                totalText.text = DeathCounterLocalization.TotalBadge(total);
                SetRect(totalText, 0f, 0f, totalWidth, 25f);
            }

            float listTop = headerHeight + awardHeight + 8f;
            StringBuilder[] nameLines = new[] { new StringBuilder(), new StringBuilder() };
            StringBuilder[] countLines = new[] { new StringBuilder(), new StringBuilder() };
            // Per column, the display row of the local player or -1. Only the last match in a
            // column is kept.
            int[] highlightedRows = new[] { -1, -1 };
            string localSteamId = Plugin.GetLocalSteamId();
            string selfHex = ColorUtility.ToHtmlStringRGB(selfColor);
            // The count strip scales with the row font (2.35 px per point) but stays between 42
            // and 74 px. Names get the rest of the column minus 28 px of insets.
            float countWidth = Mathf.Clamp(rowSize * 2.35f, 42f, 74f);
            float nameWidth = columnWidth - countWidth - 28f;
            for (int i = 0; i < MaxColumnsPerPage; i++)
            {
                names[i].fontSize = rowSize;
            }
            for (int i = 0; i < visibleCount; i++)
            {
                (string steamId, string name, int deaths) = lines[offset + i];
                int displayColumn = i / rowsPerDisplayColumn;
                int displayRow = i % rowsPerDisplayColumn;
                if (displayRow != 0)
                {
                    nameLines[displayColumn].Append('\n');
                    countLines[displayColumn].Append('\n');
                }
                bool isSelf = Plugin.highlightSelf.Value && steamId == localSteamId;
                if (isSelf) highlightedRows[displayColumn] = displayRow;
                // Angle brackets in player names are swapped for look-alike characters so names
                // cannot open rich-text tags. The self row is measured 20 px narrower to leave
                // room for the bold star prefix.
                string displayName = FitName(name.Replace('<', '‹').Replace('>', '›'), names[displayColumn], nameWidth - (isSelf ? Margin : 0f));
                if (isSelf)
                {
                    // Self rows are wrapped in colour and bold tags in both the name and count
                    // columns, using the same hex colour.
                    nameLines[displayColumn].Append("<color=#").Append(selfHex).Append("><b>★ ").Append(displayName).Append("</b></color>");
                    countLines[displayColumn].Append("<color=#").Append(selfHex).Append(">").Append(deaths).Append("</color>");
                }
                else
                {
                    nameLines[displayColumn].Append(displayName);
                    countLines[displayColumn].Append(deaths);
                }
            }
            for (int i = 0; i < MaxColumnsPerPage; i++)
            {
                bool active = i < columns;
                columnBackground[i].gameObject.SetActive(active);
                if (!active) continue;
                // Columns past the active count are hidden. Active ones are placed left to right,
                // each columnWidth+ColumnGap apart, starting after the padding.
                float columnX = Padding + i * (columnWidth + ColumnGap);
                SetRect(columnBackground[i], columnX, listTop, columnWidth, listHeight);
                bool hasRows = lines.Count > 0;
                countBackground[i].gameObject.SetActive(hasRows);
                if (hasRows) SetRect(countBackground[i], columnWidth - countWidth - 8f, 4f, countWidth, listHeight - 8f);
                bool hasHighlight = highlightedRows[i] >= 0;
                selfHighlight[i].gameObject.SetActive(hasHighlight);
                // The highlight bar is placed at the row index times rowAdvance, which only lines
                // up because the line spacing below makes each text line move down by exactly
                // rowAdvance.
                if (hasHighlight) SetRect(selfHighlight[i], 0f, highlightedRows[i] * rowAdvance, columnWidth, rowHeight);
                names[i].fontSize = rowSize;
                names[i].color = rowColor;
                counts[i].fontSize = rowSize;
                counts[i].color = Color.white;
                // Scales the font's line height to rowSize to get the natural line step, then sets
                // lineSpacing so one line equals rowAdvance. For example, a line height of 23 at
                // size 20 with a 34 px advance gives a scale of about 1.48.
                float lineSpacing = Mathf.Max(1f, (float)font.lineHeight * rowSize / Mathf.Max(1, font.fontSize));
                float lineSpacingScale = rowAdvance / lineSpacing;
                names[i].lineSpacing = lineSpacingScale;
                counts[i].lineSpacing = lineSpacingScale;
                // With no rows, each active column shows the localized empty message centred over
                // the full list area, and the count strip is hidden.
                names[i].text = hasRows ? nameLines[i].ToString() : DeathCounterLocalization.NoPlayersYet();
                names[i].alignment = hasRows ? TextAnchor.UpperLeft : TextAnchor.MiddleCenter;
                counts[i].text = hasRows ? countLines[i].ToString() : "";
                if (hasRows)
                {
                    SetRect(names[i], Padding, 6f, nameWidth, listHeight - 8f);
                    SetRect(counts[i], 4f, 2f, countWidth - 8f, listHeight - 8f);
                }
                else
                {
                    SetRect(names[i], 4f, 0f, columnWidth - 8f, listHeight);
                }
            }
            dividerImage.gameObject.SetActive(page > 1);
            pageText.gameObject.SetActive(page > 1);
            if (page > 1)
            {
                float footerTop = listTop + listHeight + 7f;
                SetRect(dividerImage, Padding, footerTop, width - 24f, 1f);
                pageText.fontSize = Mathf.Clamp(rowSize - 7, 9, 16);
                pageText.color = new Color(0.75f, 0.78f, 0.83f, 1f);
                // Footer shows the current page number, page count, the 1-based first and last row
                // on this page, and the total row count.
                pageText.text = DeathCounterLocalization.PageFooter(
                    requestedPage + 1,
                    page,
                    offset + 1,
                    offset + visibleCount,
                    lines.Count);
                SetRect(pageText, Padding, footerTop + 3f, width - 24f, Margin);
            }
            // Marks each Text's layout, vertices and material for rebuild. This goes with the
            // follow-up pass so glyphs added to the font texture since the last build get picked
            // up.
            titleText.SetAllDirty();
            subtitleText.SetAllDirty();
            totalText.SetAllDirty();
            if (HasAwards && awardLinesText != null) awardLinesText.SetAllDirty();
            for (int i = 0; i < columns; i++)
            {
                names[i].SetAllDirty();
                counts[i].SetAllDirty();
            }
            if (page > 1) pageText.SetAllDirty();
        }

        /// <summary>
        /// Returns the name if it fits, otherwise removes one character at a time, trims trailing
        /// whitespace and adds "...", stopping once it fits or one character is left. It measures
        /// by writing into label.text, so the label keeps the last tried string until the caller
        /// overwrites it. Null or empty input gives the localized unknown-player text.
        /// </summary>
        static string FitName(string name, Text label, float width)
        {
            if (string.IsNullOrEmpty(name)) return DeathCounterLocalization.UnknownPlayer();
            label.text = name;
            if (label.preferredWidth <= width) return name;
            int end = name.Length;
            do
            {
                end--;
                label.text = name.Substring(0, end).TrimEnd(Array.Empty<char>()) + "...";
            }
            while (end > 1 && label.preferredWidth > width);
            return label.text;
        }

        /// <summary>
        /// Asks the fonts to rasterize every character the next render may draw: fixed English and
        /// Japanese labels, digits, symbols, the hotkey name and all player and award strings.
        /// Requests to the main font go through the per-size cache, while award and total font
        /// requests are repeated on every render.
        /// </summary>
        void WarmGlyphs(List<(string SteamId, string Name, int Deaths)> lines, int titleSize, int itemSize)
        {
            if (font == null || !font.dynamic)
            {
                return;
            }
            StringBuilder playerText = new StringBuilder(
                "★ ... ‹› 0123456789 記録なし 不明なプレイヤー");
            foreach ((_, string name, _) in lines)
            {
                playerText.Append(' ').Append(name);
            }
            string rowText = playerText.ToString();
            string awardText = "LAST LEVEL / TOP SCORES NEXT MVP OOPS CHAMP PTS SETBACK "
                + "前回レベル 主な貢献 次点 価値回収 戦闘 補助 アイテム確保 妨害 ミス大賞 Pt ・ "
                + Plugin.LastLevelAwardName + Plugin.LastMvpAward + Plugin.LastReverseAward
                + Plugin.LastMvpScoreDetails + Plugin.LastMvpRankings;
            RequestNewGlyphs(rowText, itemSize, FontStyle.Normal);
            RequestNewGlyphs(rowText, itemSize, FontStyle.Bold);
            if (HasAwards)
            {
                // Award text is requested at the four sizes and styles used in the award rich
                // text: 12, 13 and 14 regular and 17 bold.
                Font textFont = awardFont ?? font;
                textFont.RequestCharactersInTexture(awardText, 12, FontStyle.Normal);
                textFont.RequestCharactersInTexture(awardText, 13, FontStyle.Normal);
                textFont.RequestCharactersInTexture(awardText, 14, FontStyle.Normal);
                textFont.RequestCharactersInTexture(awardText, 17, FontStyle.Bold);
            }
            RequestNewGlyphs("PLAYER DEATHS 死亡回数", titleSize, FontStyle.Bold);
            // The subtitle and footer are requested at the same clamped size Render gives them
            // (item size minus 7, between 9 and 16).
            RequestNewGlyphs("0123456789 PLAYERS  |  人参加中 非表示 ページ / -" + Plugin.toggleKey.Value.MainKey.ToString().ToUpperInvariant() + " HIDE",
                Mathf.Clamp(itemSize - 7, 9, 16), FontStyle.Normal);
            (totalFont ?? font).RequestCharactersInTexture(
                "TOTAL 合計  0123456789",
                Mathf.Clamp(itemSize - 3, 10, 23),
                FontStyle.Bold);
        }

        /// <summary>
        /// Filters out characters already requested for this size and style, and duplicates within
        /// the input, then requests the rest in one call and records them. Example: a second call
        /// with "AAB" after "AB" requests nothing. The cache is never cleared, so each character is
        /// asked for at most once per size and style.
        /// </summary>
        void RequestNewGlyphs(string characters, int size, FontStyle style)
        {
            if (font == null || !font.dynamic)
            {
                return;
            }
            (int, FontStyle) key = (size, style);
            if (!requestedGlyphs.TryGetValue(key, out HashSet<char> requested))
            {
                requested = new HashSet<char>();
                requestedGlyphs[key] = requested;
            }

            StringBuilder unique = new StringBuilder();
            HashSet<char> seen = new HashSet<char>();
            foreach (char c in characters)
            {
                if (!requested.Contains(c) && seen.Add(c))
                {
                    unique.Append(c);
                }
            }
            if (unique.Length == 0)
            {
                return;
            }

            string glyphs = unique.ToString();
            font.RequestCharactersInTexture(glyphs, size, style);
            foreach (char c in glyphs)
            {
                requested.Add(c);
            }
        }

        /// <summary>
        /// Places a graphic by its top-left corner relative to its parent's top-left, with y
        /// growing downward.
        /// </summary>
        static void SetRect(Graphic graphic, float x, float y, float width, float height)
        {
            SetRect(graphic.rectTransform, x, y, width, height);
        }

        static void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            // Anchors and pivot are both set to the top-left, so a positive y is turned into a
            // negative anchored y that moves the rect down from the parent's top edge.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Frees the sprite and texture, and only the fonts this component created. Fonts taken
        /// from Resources have their owns flag false and are left alone.
        /// </summary>
        void OnDestroy()
        {
            if (sprite != null)
            {
                Destroy(sprite);
            }
            if (pixel != null)
            {
                Destroy(pixel);
            }
            if (ownsTotalFont && totalFont != null)
            {
                Destroy(totalFont);
            }
            if (ownsAwardFont && awardFont != null)
            {
                Destroy(awardFont);
            }
            if (ownsFont && font != null)
            {
                Destroy(font);
            }
        }
    }
}
