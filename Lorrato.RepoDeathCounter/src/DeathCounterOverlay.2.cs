/*
 * Draws a screen-space scoreboard of per-player death counts while the plugin reports the truck
 * lobby and the overlay setting is on. Update polls ten times a second and hashes every input that
 * affects the picture: screen size, settings, page slot, local id and each id's count and name. It
 * calls Render only when that hash changes, so an unchanged board is not rebuilt. CreateUi builds
 * the canvas once from a shared white-pixel sprite. Render then lays out the header, badge, pooled
 * rows and page footer from the sorted entries. Lists longer than one page rotate pages every
 * PageSeconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;
using Font = UnityEngine.Font;
using Image = UnityEngine.UI.Image;
using RectTransform = UnityEngine.RectTransform;
using Resources = UnityEngine.Resources;
using Sprite = UnityEngine.Sprite;
using Texture2D = UnityEngine.Texture2D;
using Text = UnityEngine.UI.Text;

namespace Lorrato.RepoDeathCounter
{
    /// <summary>
    /// Every element is positioned by SetRect from the panel's top-left corner, with y growing
    /// downward.
    /// </summary>
    internal sealed class DeathCounterOverlay : MonoBehaviour
    {
        /// <summary>
        /// Margin is the gap from the screen edge on the sides and bottom, and at the top on short
        /// screens.
        /// </summary>
        private const float Margin = 20f;
        /// <summary>
        /// TruckHudSafeTop is the top offset used on screens at least 620 pixels tall; see
        /// TopMargin.
        /// </summary>
        private const float TruckHudSafeTop = 100f;
        private const float Padding = 12f;
        private const float ColumnGap = 8f;
        private const float RowGap = 4f;
        /// <summary>
        /// Each page stays on screen this many seconds; time divided by it gives the page slot used
        /// by Signature and Render.
        /// </summary>
        private const float PageSeconds = 8f;
        private const int PreferredRowsPerColumn = 10;
        private const int MaxColumnsPerPage = 2;

        private Canvas canvas;
        private RectTransform panel;
        private Image panelImage;
        private Image headerImage;
        private Image accentImage;
        private Image totalImage;
        private Image emptyImage;
        private Image dividerImage;
        private Text titleText;
        private Text subtitleText;
        private Text totalText;
        private Text emptyText;
        private Text pageText;
        /// <summary>
        /// Row pool that only grows; Render deactivates rows beyond the current page instead of
        /// destroying them.
        /// </summary>
        private readonly List<RowView> rows = new List<RowView>();
        /// <summary>
        /// A 1x1 white texture whose sprite backs every Image, so each colour comes from
        /// Image.color alone.
        /// </summary>
        private Texture2D pixel;
        private Sprite sprite;
        private Font font;
        /// <summary>
        /// Unscaled time before which Update skips work, giving a 0.1 s poll or a 3 s back-off
        /// after an error.
        /// </summary>
        private float nextPoll;
        /// <summary>
        /// Hash of the last rendered inputs, meaningful only while hasSignature is true.
        /// </summary>
        private ulong lastSignature;
        private bool hasSignature;

        private sealed class RowView
        {
            internal GameObject Root;
            internal Image Background;
            internal Image SelfBar;
            internal Image Badge;
            internal Text Name;
            internal Text Count;
        }

        private void Awake() { CreateUi(); }

        /// <summary>
        /// Uses unscaled time so polling and paging keep running when the game's time scale is
        /// changed or zero.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;
            try
            {
                // A destroyed canvas compares equal to null in Unity, so the UI is rebuilt here if
                // the hierarchy was torn down.
                var show = Plugin.showOverlay.Value && Plugin.IsInTruckLobby();
                if (canvas == null) CreateUi();
                if (canvas == null) return;
                // Clearing hasSignature while hidden makes the next visible poll render, even if
                // nothing changed in between.
                if (!show) { canvas.enabled = false; hasSignature = false; return; }
                canvas.enabled = true;
                var signature = Signature();
                if (hasSignature && signature == lastSignature) return;
                Render();
                lastSignature = signature;
                hasSignature = true;
            }
            catch (Exception ex)
            {
                // A failure hides the board, forces a fresh render, and waits 3 s before retrying
                // so a persistent error is not logged every poll.
                Plugin.TrackerErr("[DeathCounter] Scoreboard refresh failed: " + ex);
                if (canvas != null) canvas.enabled = false;
                hasSignature = false;
                nextPoll = Time.unscaledTime + 3f;
            }
        }

        /// <summary>
        /// Folds all render inputs into a 64-bit FNV-1a style hash, XOR-ing each value and then
        /// multiplying by the prime.
        /// </summary>
        private ulong Signature()
        {
            const ulong fnvOffset = 1469598103934665603UL;
            const ulong fnvPrime = 1099511628211UL;
            ulong hash = fnvOffset;

            void Add(int value) { hash = (hash ^ (uint)value) * fnvPrime; }
            // Null adds -1, while a string adds its chars plus a 0 terminator, so null differs
            // from "" and "ab","c" differs from "a","bc".
            void AddString(string value)
            {
                if (value == null)
                {
                    Add(-1);
                    return;
                }
                for (var i = 0; i < value.Length; i++) Add(value[i]);
                Add(0);
            }

            int rowsPerColumn;
            int maxColumns;
            GetPageCapacity(out rowsPerColumn, out maxColumns);
            // The time-based page slot enters the hash only when entries exceed one page;
            // otherwise the board redraws on data or settings changes alone. With 20 slots and 25
            // players, the slot changes every 8 s and triggers a page flip.
            var pageBucket = Plugin.DeathCountsBySteamId.Count > rowsPerColumn * maxColumns
                ? Mathf.FloorToInt(Time.unscaledTime / PageSeconds)
                : 0;
            Add(Screen.width);
            Add(Screen.height);
            Add(pageBucket);
            Add((int)Plugin.overlayCorner.Value);
            Add((int)Plugin.sortMode.Value);
            Add(Plugin.titleFontSize.Value);
            Add(Plugin.itemFontSize.Value);
            Add(Plugin.showTotal.Value ? 1 : 0);
            Add(Plugin.highlightSelf.Value ? 1 : 0);
            Add(DeathCounterLocalization.IsJapanese() ? 1 : 0);
            AddString(Plugin.titleColorHex.Value);
            AddString(Plugin.itemColorHex.Value);
            AddString(Plugin.selfColorHex.Value);
            AddString(Plugin.GetLocalSteamId());
            Add(Plugin.DeathCountsBySteamId.Count);
            // Names are looked up per id so that a rename alone also changes the hash.
            foreach (var row in Plugin.DeathCountsBySteamId)
            {
                AddString(row.Key);
                Add(row.Value);
                string name;
                Plugin.PlayerNamesBySteamId.TryGetValue(row.Key, out name);
                AddString(name);
            }
            return hash;
        }

        /// <summary>
        /// Assets are created before the canvas, since MakeImage and MakeText read the sprite and
        /// font fields.
        /// </summary>
        private void CreateUi()
        {
            if (canvas != null) return;
            // A rebuild after the canvas was destroyed drops the destroyed rows and frees the old
            // texture and sprite.
            rows.Clear();
            if (sprite != null) Destroy(sprite);
            if (pixel != null) Destroy(pixel);
            // Tries a list of OS fonts at size 20, then two Unity built-in fonts; if all fail, the
            // throw reaches Update's catch, which retries after the back-off.
            font = Font.CreateDynamicFontFromOSFont(new[] { "Yu Gothic UI", "Meiryo", "MS Gothic", "Arial", "Liberation Sans" }, 20);
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font == null) font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null) throw new InvalidOperationException("Unity built-in font unavailable");

            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "DeathCounter shared UI pixel", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            pixel.SetPixel(0, 0, Color.white);
            // The second argument makes the texture no longer readable, dropping its CPU-side copy
            // once uploaded.
            pixel.Apply(false, true);
            sprite = Sprite.Create(pixel, new UnityEngine.Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
            sprite.name = "DeathCounter shared UI sprite";

            var canvasObject = new GameObject("DeathCounter Canvas", typeof(RectTransform), typeof(Canvas));
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay canvas above overlay canvases with lower
            // orders.
            canvas.sortingOrder = 32000;
            canvas.pixelPerfect = true;
            // It starts hidden; Update enables it only when the show conditions hold.
            canvas.enabled = false;

            // Children of the same parent draw in creation order, so later elements such as text
            // and rows render over the panel and header.
            panelImage = MakeImage(canvasObject.transform, "Scoreboard panel", new Color(0.025f, 0.030f, 0.040f, 0.94f));
            panel = panelImage.rectTransform;
            accentImage = MakeImage(panel, "Red accent", new Color(0.92f, 0.10f, 0.12f, 1f));
            headerImage = MakeImage(panel, "Header", new Color(0.065f, 0.075f, 0.095f, 0.98f));
            titleText = MakeText(panel, "Title", TextAnchor.MiddleLeft, FontStyle.Bold);
            subtitleText = MakeText(panel, "Player count", TextAnchor.MiddleLeft);
            totalImage = MakeImage(panel, "Total badge", new Color(0.48f, 0.045f, 0.065f, 0.96f));
            totalText = MakeText(totalImage.transform, "Total text", TextAnchor.MiddleCenter, FontStyle.Bold);
            emptyImage = MakeImage(panel, "Empty row", new Color(1f, 1f, 1f, 0.045f));
            emptyText = MakeText(emptyImage.transform, "Empty text", TextAnchor.MiddleCenter);
            dividerImage = MakeImage(panel, "Page divider", new Color(1f, 1f, 1f, 0.14f));
            pageText = MakeText(panel, "Page text", TextAnchor.MiddleCenter);
        }

        private Image MakeImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Simple;
            image.color = color;
            // Raycast targeting is off so the overlay never blocks clicks on UI underneath.
            image.raycastTarget = false;
            return image;
        }

        private Text MakeText(Transform parent, string name, TextAnchor alignment, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<Text>();
            text.font = font;
            text.fontStyle = style;
            text.fontSize = 20;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            // Rich text is off so player names containing tag-like markup show literally.
            text.supportRichText = false;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Name, marker and badge are children of the row background, so their rects are relative
        /// to the row's top-left.
        /// </summary>
        private RowView MakeRow()
        {
            var background = MakeImage(panel, "Player row", new Color(1f, 1f, 1f, 0.045f));
            var selfBar = MakeImage(background.transform, "Self marker", Color.yellow);
            var badge = MakeImage(background.transform, "Death badge", new Color(0.48f, 0.045f, 0.065f, 0.96f));
            return new RowView
            {
                Root = background.gameObject,
                Background = background,
                SelfBar = selfBar,
                Badge = badge,
                Name = MakeText(background.transform, "Player name", TextAnchor.MiddleLeft),
                Count = MakeText(badge.transform, "Death count", TextAnchor.MiddleCenter, FontStyle.Bold)
            };
        }

        /// <summary>
        /// Screens shorter than 620 px use the small margin; taller ones leave TruckHudSafeTop free
        /// at the top.
        /// </summary>
        private static float TopMargin
        {
            get { return Screen.height < 620 ? Margin : TruckHudSafeTop; }
        }

        /// <summary>
        /// Page capacity from screen size and font sizes; Signature and Render must agree on it. At
        /// 1920x1080 with title 30 and item 20: row 34, header 76, available height
        /// 1080-100-20-76-52=832, floor(836/38)=22, capped to 10 rows. Width 1880 gives
        /// floor(1864/248)=7, capped to 2 columns, so 20 entries per page.
        /// </summary>
        private static void GetPageCapacity(out int rowsPerColumn, out int maxColumns)
        {
            var titleFontSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100);
            var itemFontSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            var rowHeight = Mathf.Max(30f, itemFontSize + 14f);
            var headerHeight = Mathf.Max(72f, titleFontSize + 46f);
            var availableHeight = Screen.height - TopMargin - Margin - headerHeight - 52f;
            var heightLimited = Mathf.Max(1, Mathf.FloorToInt((availableHeight + RowGap) / (rowHeight + RowGap)));
            rowsPerColumn = Mathf.Min(PreferredRowsPerColumn, heightLimited);

            var availableWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            var widthLimited = Mathf.Max(1, Mathf.FloorToInt((availableWidth - Padding * 2f + ColumnGap) / 248f));
            maxColumns = Mathf.Min(MaxColumnsPerPage, widthLimited);
        }

        private void Render()
        {
            var entries = Plugin.BuildSortedLines();
            long total = 0;
            // The total is accumulated in a long so a large sum of counts cannot wrap.
            foreach (var entry in entries) total += entry.Count;

            var titleFontSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100);
            var itemFontSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            var titleColor = Plugin.ParseColor(Plugin.titleColorHex.Value, Color.red);
            var itemColor = Plugin.ParseColor(Plugin.itemColorHex.Value, Color.white);
            // Self colour falls back to the parsed item colour rather than a fixed colour.
            var selfColor = Plugin.ParseColor(Plugin.selfColorHex.Value, itemColor);
            var isRight = Plugin.overlayCorner.Value == OverlayCorner.TopRight || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            var isBottom = Plugin.overlayCorner.Value == OverlayCorner.BottomLeft || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;

            var rowHeight = Mathf.Max(30f, itemFontSize + 14f);
            var headerHeight = Mathf.Max(72f, titleFontSize + 46f);
            var availableWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            int rowsPerColumn;
            int maxColumns;
            GetPageCapacity(out rowsPerColumn, out maxColumns);
            int pageCount;
            int pageIndex;
            int startIndex;
            int rowCount;
            int columns;
            DeathCounterCore.CalculateOverlayPage(
                entries.Count,
                rowsPerColumn,
                maxColumns,
                Mathf.FloorToInt(Time.unscaledTime / PageSeconds),
                out pageIndex,
                out pageCount,
                out startIndex,
                out rowCount,
                out columns);
            // Columns share the width, then are held between 140 and 280. At width 1880 with 2
            // columns, (1880-24-8)/2=924 becomes 280 and the panel is 24+560+8=592 wide.
            var columnWidth = Mathf.Min(280f, (availableWidth - Padding * 2f - ColumnGap * (columns - 1)) / columns);
            columnWidth = Mathf.Max(140f, columnWidth);
            // Rows fill column by column: 15 rows in 2 columns gives a tallest column of 8, so row
            // 8 starts column 1.
            var rowsInTallestColumn = entries.Count == 0 ? 1 : Mathf.Max(1, Mathf.CeilToInt(rowCount / (float)columns));
            // An empty board reserves a single 52 px body for the no-deaths message.
            var bodyHeight = entries.Count == 0 ? 52f : rowsInTallestColumn * rowHeight + (rowsInTallestColumn - 1) * RowGap;
            var footerHeight = pageCount > 1 ? 28f : 0f;
            var panelWidth = Padding * 2f + columns * columnWidth + (columns - 1) * ColumnGap;
            var panelHeight = headerHeight + 8f + bodyHeight + footerHeight + Padding;
            var panelX = isRight ? Screen.width - panelWidth - Margin : Margin;
            var panelY = isBottom ? Screen.height - panelHeight - Margin : TopMargin;
            // Position is held at least 4 px from the top-left edge even when the panel is larger
            // than the screen.
            SetRect(panel, Mathf.Max(4f, panelX), Mathf.Max(4f, panelY), panelWidth, panelHeight);
            panelImage.color = new Color(0.025f, 0.030f, 0.040f, 0.94f);

            SetRect(accentImage, 0, 0, panelWidth, 3);
            SetRect(headerImage, 0, 3, panelWidth, headerHeight - 3);
            titleText.fontSize = titleFontSize;
            titleText.color = titleColor;
            titleText.text = DeathCounterLocalization.Title();
            SetRect(titleText, Padding + 4, 8, panelWidth - Padding * 2 - 8, titleFontSize + 8);
            subtitleText.fontSize = Mathf.Clamp(itemFontSize - 7, 9, 16);
            subtitleText.color = new Color(0.75f, 0.78f, 0.83f, 1f);
            subtitleText.text = DeathCounterLocalization.SubtitleRecorded(entries.Count);
            // On a 592 px panel, 0.36 of the width is 213, so the badge is capped at 104; the
            // subtitle shrinks by that width plus padding when the total is shown.
            var badgeWidth = Mathf.Min(104f, panelWidth * 0.36f);
            SetRect(subtitleText, Padding + 4, headerHeight - 29f, panelWidth - Padding * 2 - (Plugin.showTotal.Value ? badgeWidth + Padding : 0f), 22);

            totalImage.gameObject.SetActive(Plugin.showTotal.Value);
            if (Plugin.showTotal.Value)
            {
                SetRect(totalImage, panelWidth - Padding - badgeWidth, headerHeight - 34f, badgeWidth, 25f);
                totalText.fontSize = Mathf.Clamp(itemFontSize - 3, 10, 23);
                totalText.color = Color.white;
                totalText.text = DeathCounterLocalization.TotalBadge(total);
                SetRect(totalText, 0, 0, badgeWidth, 25f);
            }

            var rowsTop = headerHeight + 8f;
            emptyImage.gameObject.SetActive(entries.Count == 0);
            if (entries.Count == 0)
            {
                SetRect(emptyImage, Padding, rowsTop, columnWidth, bodyHeight);
                emptyText.fontSize = Mathf.Clamp(itemFontSize - 2, 10, 28);
                emptyText.color = new Color(itemColor.r, itemColor.g, itemColor.b, 0.85f);
                emptyText.text = DeathCounterLocalization.NoDeathsRecorded();
                SetRect(emptyText, 3, 0, columnWidth - 6, bodyHeight);
            }

            while (rows.Count < rowCount) rows.Add(MakeRow());

            var localSteamId = Plugin.GetLocalSteamId();
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                row.Root.SetActive(i < rowCount);
                if (i >= rowCount) continue;

                var dataIndex = startIndex + i;
                var entry = entries[dataIndex];
                var column = i / rowsInTallestColumn;
                var rowInColumn = i % rowsInTallestColumn;
                var rowX = Padding + column * (columnWidth + ColumnGap);
                var rowY = rowsTop + rowInColumn * (rowHeight + RowGap);
                SetRect(row.Background, rowX, rowY, columnWidth, rowHeight);
                var isSelf = Plugin.highlightSelf.Value && entry.SteamId == localSteamId;
                // Stripes alternate on the entry index, not the pool index, so an entry keeps its
                // shade across page flips.
                row.Background.color = isSelf ? new Color(1f, 0.65f, 0.05f, 0.16f)
                    : (dataIndex % 2 == 0 ? new Color(1f, 1f, 1f, 0.045f) : new Color(1f, 1f, 1f, 0.075f));
                row.SelfBar.gameObject.SetActive(isSelf);
                if (isSelf)
                {
                    row.SelfBar.color = selfColor;
                    SetRect(row.SelfBar, 0, 0, 3, rowHeight);
                }
                // The count badge scales with font size within 42..74; item size 20 gives 47,
                // leaving a 280-47-28=205 px name area.
                var countBadgeWidth = Mathf.Clamp(itemFontSize * 2.35f, 42f, 74f);
                SetRect(row.Badge, columnWidth - countBadgeWidth - 8, 5, countBadgeWidth, rowHeight - 10);
                row.Name.fontSize = itemFontSize;
                row.Name.fontStyle = isSelf ? FontStyle.Bold : FontStyle.Normal;
                row.Name.color = isSelf ? selfColor : itemColor;
                var nameWidth = columnWidth - countBadgeWidth - 28f;
                SetRect(row.Name, Padding, 0, nameWidth, rowHeight);
                // FitName measures on this label, so its font size and style must be set before
                // the call.
                row.Name.text = FitName(entry.Name, row.Name, nameWidth);
                row.Count.fontSize = itemFontSize;
                row.Count.color = Color.white;
                row.Count.text = entry.Count.ToString();
                SetRect(row.Count, 0, 0, countBadgeWidth, rowHeight - 10);
            }

            dividerImage.gameObject.SetActive(pageCount > 1);
            pageText.gameObject.SetActive(pageCount > 1);
            if (pageCount > 1)
            {
                var footerTop = rowsTop + bodyHeight + 7f;
                SetRect(dividerImage, Padding, footerTop, panelWidth - Padding * 2f, 1f);
                pageText.fontSize = Mathf.Clamp(itemFontSize - 7, 9, 16);
                pageText.color = new Color(0.75f, 0.78f, 0.83f, 1f);
                // Passes a 1-based page number and entry range; page 2 with 20 rows per page
                // reports entries 21 to 40.
                pageText.text = DeathCounterLocalization.PageFooter(
                    pageIndex + 1,
                    pageCount,
                    startIndex + 1,
                    startIndex + rowCount,
                    entries.Count);
                SetRect(pageText, Padding, footerTop + 3f, panelWidth - Padding * 2f, Margin);
            }
        }

        /// <summary>
        /// Shortens a name one character at a time with "..." appended until the label's preferred
        /// width fits. It stops at one character, so a very narrow width can still overflow. Empty
        /// or null names become the localized unknown-player text.
        /// </summary>
        private static string FitName(string name, Text label, float width)
        {
            if (string.IsNullOrEmpty(name)) return DeathCounterLocalization.UnknownPlayer();
            label.text = name;
            if (label.preferredWidth <= width) return name;
            var length = name.Length;
            do
            {
                length--;
                label.text = name.Substring(0, length).TrimEnd() + "...";
            } while (length > 1 && label.preferredWidth > width);
            return label.text;
        }

        private static void SetRect(Graphic graphic, float x, float y, float width, float height)
        {
            SetRect(graphic.rectTransform, x, y, width, height);
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left and negates y, so callers pass downward
        /// screen-style offsets.
        /// </summary>
        private static void SetRect(UnityEngine.RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// The runtime texture and sprite are assets, not scene objects, so they are destroyed
        /// explicitly alongside the GameObject tree.
        /// </summary>
        private void OnDestroy()
        {
            if (sprite != null) Destroy(sprite);
            if (pixel != null) Destroy(pixel);
        }
    }
}
