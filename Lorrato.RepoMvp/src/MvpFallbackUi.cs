/*
 * Polls the shared award result twice a second of unscaled time and draws it as a screen-space
 * results board, which is built on the first render. Update resolves the optional companion award
 * method once, then re-localizes and forwards a compact summary when the revision or language
 * changes. It then decides visibility from the truck, shop and game-over states, and it redraws
 * only when the display object, page or language differs from what is on screen. ReadInput flips
 * the toggles and the page between polls and zeroes the poll timer so the next frame applies them.
 * Render fills five reused rows for the current page and sizes the panel to its content, while
 * OnDestroy releases the texture, sprite and any font that Build created.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoMvp
{
    // Major round-end renderer owned by the MVP mod.
    // It has no Death Counter compile/runtime dependency; its public bridge is optional.
    internal sealed class MvpFallbackUi : MonoBehaviour
    {
        private static readonly Color SoftText = new Color(0.72f, 0.84f, 0.83f);
        private static readonly Color Gold = new Color(1.00f, 0.86f, 0.53f);
        private static readonly Color Silver = new Color(0.84f, 0.89f, 0.93f);
        private static readonly Color Bronze = new Color(0.90f, 0.66f, 0.49f);
        private static readonly Color HighlightMint = new Color(0.61f, 0.91f, 0.78f);
        /// <summary>
        /// Update does its full state check at most this often, and it uses unscaled time so a
        /// paused time scale does not freeze the board.
        /// </summary>
        private const float UiPollSeconds = 0.5f;
        private const int PlayersPerPage = 5;
        /// <summary>
        /// Category entries that fit on one details line before FormatCategoryLines breaks it.
        /// </summary>
        private const int CategoriesPerLine = 4;
        private const float RowHeight = 66f;
        private const float PanelWidth = 566f;
        private static readonly KeyboardShortcut PreviousPage = new KeyboardShortcut(KeyCode.PageUp);
        private static readonly KeyboardShortcut NextPage = new KeyboardShortcut(KeyCode.PageDown);
        private Canvas canvas;
        private RectTransform panel;
        private Text header;
        private Text mvp;
        private Text status;
        private Text highlight;
        private Text pageHint;
        private Font font;
        private bool ownsFont;
        private Texture2D pixel;
        private Sprite sprite;
        /// <summary>
        /// A fixed set of row widgets is reused for every page, and Render hides the rows past the
        /// last player.
        /// </summary>
        private readonly PlayerRow[] rows = new PlayerRow[PlayersPerPage];
        /// <summary>
        /// Holds the static companion method found by reflection, or null when neither the type nor
        /// either method name exists. Key handling, visibility, placement and hint text all branch
        /// on it.
        /// </summary>
        private MethodInfo deathCounterBridge;
        /// <summary>
        /// Set after the first lookup, and ReadInput ignores all keys until then because which keys
        /// apply depends on whether the bridge exists.
        /// </summary>
        private bool bridgeResolved;
        private bool hotkeyVisible = true;
        private bool sharedDetailsVisible;
        private bool shopVisible;
        private bool inTruck;
        private bool inShop;
        /// <summary>
        /// Starts at -1 so the first poll runs the new-revision branch for any non-negative
        /// revision.
        /// </summary>
        private int shownRevision = -1;
        private float pollAt;
        private float gameOverShowUntil;
        private bool shownJapanese;
        private int page;
        private AwardDisplay localizedDisplay;
        /// <summary>
        /// -1 forces the first visible poll to render.
        /// </summary>
        private int renderedPage = -1;
        private AwardDisplay renderedDisplay;
        private bool renderedJapanese;

        /// <summary>
        /// Holds the widgets of one board row; Build creates them and Render only rewrites their
        /// text, colour and active state.
        /// </summary>
        private sealed class PlayerRow
        {
            internal RectTransform Root;
            internal Text Name;
            internal Text Points;
            internal Text Details;
        }

        private void Update()
        {
            // Runs every frame rather than at the poll rate so a single-frame key press is not
            // missed.
            ReadInput();
            if (Time.unscaledTime < pollAt) return;
            pollAt = Time.unscaledTime + UiPollSeconds;

            try
            {
                ResolveBridge();
                bool japanese = MvpLocalization.IsJapanese();
                AwardDisplay result = MvpRuntime.LastDisplay;
                // A new revision resets the page and the per-round toggles and arms the game-over
                // window. For example, a game-over result seen at 100 s stays eligible until 115
                // s.
                if (shownRevision != MvpRuntime.DisplayRevision)
                {
                    page = 0;
                    sharedDetailsVisible = false;
                    shopVisible = false;
                    gameOverShowUntil = result != null && result.GameOver ? Time.unscaledTime + 15f : 0f;
                }
                // shownRevision is updated only after the summary is sent, so if the bridge call
                // throws, the catch block leaves this step to be retried on the next poll.
                if (shownRevision != MvpRuntime.DisplayRevision || shownJapanese != japanese)
                {
                    localizedDisplay = result == null ? null : MvpLocalization.Localize(result, japanese, null);
                    SendCompactSummary(localizedDisplay, japanese);
                    shownRevision = MvpRuntime.DisplayRevision;
                    shownJapanese = japanese;
                }
                inTruck = IsTruck();
                inShop = IsShop();
                // Leaving the truck or shop clears its toggle, so the board does not reopen on the
                // next visit without a key press.
                if (!inTruck) sharedDetailsVisible = false;
                if (!inShop || !Plugin.showInShop.Value) shopVisible = false;
                // Game-over state is sticky for 15s.
                bool gameOverVisible = result != null && result.GameOver && Time.unscaledTime < gameOverShowUntil &&
                    !Plugin.IsGameplayLevel() && (deathCounterBridge == null || !inTruck);
                // Without the bridge the truck board follows hotkeyVisible, which starts true.
                // With the bridge it appears only after the details key is pressed.
                bool truckVisible = inTruck && hotkeyVisible && (deathCounterBridge == null || sharedDetailsVisible);
                bool shopDetailsVisible = inShop && Plugin.showInShop.Value && shopVisible;
                bool visible = localizedDisplay != null && (truckVisible || shopDetailsVisible || gameOverVisible);

                // The check compares by reference, so a new localized object, a page flip or a
                // language switch triggers a redraw, and an unchanged state costs nothing.
                if (visible && localizedDisplay != null &&
                    (!ReferenceEquals(renderedDisplay, localizedDisplay) ||
                     renderedPage != page ||
                     renderedJapanese != japanese))
                {
                    Render(localizedDisplay, japanese);
                    renderedDisplay = localizedDisplay;
                    renderedPage = page;
                    renderedJapanese = japanese;
                }
                if (canvas != null)
                {
                    if (visible)
                    {
                        // With the bridge in the truck or shop the panel is pinned top-left at
                        // (22, -145), and otherwise top-right at (-22, -90). The pivot matches the
                        // anchor so the offsets measure from that corner.
                        bool bridged = (inTruck || inShop) && deathCounterBridge != null;
                        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(bridged ? 0f : 1f, 1f);
                        panel.anchoredPosition = bridged ? new Vector2(22f, -145f) : new Vector2(-22f, -90f);
                    }
                    canvas.enabled = visible;
                }
            }
            catch (Exception ex)
            {
                if (Plugin.Log != null) Plugin.Log.LogError("[MVP] Results UI: " + ex);
                if (canvas != null) canvas.enabled = false;
                pollAt = Time.unscaledTime + 3f;
            }
        }

        /// <summary>
        /// Uses inTruck and inShop from the last poll, so a key pressed just after a scene change
        /// acts on the previous state until the next poll.
        /// </summary>
        private void ReadInput()
        {
            if (!bridgeResolved) return;
            // The toggle key hides or shows the board only when there is no bridge and the player
            // is outside the shop.
            if (deathCounterBridge == null && !inShop && Plugin.toggleKey.Value.IsDown())
            {
                hotkeyVisible = !hotkeyVisible;
                pollAt = 0f;
            }
            // With the Death Counter bridge, MVP only relays its own details/page keys.
            if (deathCounterBridge != null && inTruck && MvpRuntime.LastDisplay != null &&
                Plugin.detailsKey.Value.IsDown())
            {
                sharedDetailsVisible = !sharedDetailsVisible;
                pollAt = 0f;
            }
            // In the shop the details key always toggles the board, and the toggle key does too
            // when there is no bridge.
            if (inShop && Plugin.showInShop.Value && MvpRuntime.LastDisplay != null &&
                (Plugin.detailsKey.Value.IsDown() || deathCounterBridge == null && Plugin.toggleKey.Value.IsDown()))
            {
                shopVisible = !shopVisible;
                pollAt = 0f;
            }
            // Paging works only while the board is on screen.
            if (canvas == null || !canvas.enabled || localizedDisplay == null) return;
            int delta = PreviousPage.IsDown() ? -1 : NextPage.IsDown() ? 1 : 0;
            // Last page index: 12 players give 11 / 5 = 2, so pages 0 to 2. With 0 players, -1 / 5
            // truncates to 0.
            int last = Math.Max(0, (localizedDisplay.Players.Length - 1) / PlayersPerPage);
            // Clamped to the range, so PageUp on page 0 yields 0 and returns without forcing a
            // poll.
            int next = Math.Max(0, Math.Min(last, page + delta));
            if (next == page) return;
            page = next;
            pollAt = 0f;
        }

        /// <summary>
        /// Looks the companion type up by full name and prefers the detailed method over the
        /// shorter one. The lookup happens only once, so a null result stays for the component's
        /// lifetime.
        /// </summary>
        private void ResolveBridge()
        {
            if (bridgeResolved) return;
            Type type = AccessTools.TypeByName("Lorrato.RepoDeathCounter.Plugin");
            deathCounterBridge = type == null ? null :
                (AccessTools.Method(type, "SetLastLevelAwardsDetailed")
                    ?? AccessTools.Method(type, "SetLastLevelAwards"));
            bridgeResolved = true;
        }

        /// <summary>
        /// Calls the bridge as a static method with level, MVP and highlight. A five-parameter
        /// method also gets the score details and rankings, and any other parameter count gets the
        /// three-argument form.
        /// </summary>
        private void SendCompactSummary(AwardDisplay result, bool japanese)
        {
            MethodInfo bridge = deathCounterBridge;
            if (bridge == null) return;
            // When there is no highlight, a hint naming the details key takes its place.
            string highlight = result == null ? "" :
                (!string.IsNullOrEmpty(result.Highlight) ? result.Highlight :
                    string.Format(CultureInfo.InvariantCulture,
                        japanese ? "[{0}] 詳細表示" : "[{0}] Full board",
                        Plugin.detailsKey.Value.MainKey));
            object[] args = { result?.Level ?? "", result?.Mvp ?? "", highlight };
            ParameterInfo[] parameters = bridge.GetParameters();
            if (parameters.Length == 5)
                args = new object[] { args[0], args[1], args[2],
                    result?.ScoreDetails ?? "",
                    result?.Rankings ?? "" };
            bridge.Invoke(null, args);
        }

        /// <summary>
        /// The truck counts as the run's current level being the lobby level, and any exception
        /// while reading the run state means not in the truck.
        /// </summary>
        private static bool IsTruck()
        {
            try
            {
                return RunManager.instance != null &&
                    RunManager.instance.levelCurrent == RunManager.instance.levelLobby;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsShop()
        {
            try { return RunManager.instance != null && SemiFunc.RunIsShop(); }
            catch { return false; }
        }

        /// <summary>
        /// Builds the widgets on first use with the font order for the current language; later
        /// language switches keep that font.
        /// </summary>
        private void Render(AwardDisplay result, bool japanese)
        {
            if (canvas == null) Build(japanese);
            header.text = MvpLocalization.HeaderPrefix(japanese) + result.Level;
            // A single player gets a solo label instead of the MVP line, no place numbers and no
            // highlight.
            bool solo = result.Players.Length == 1;
            mvp.text = solo ? (japanese ? "ソロ成績" : "Solo result") : result.Mvp;
            // Page 2 starts at player 10, so with 12 players visibleRows = min(5, 2) = 2.
            int first = page * PlayersPerPage;
            int visibleRows = Math.Max(0, Math.Min(PlayersPerPage, result.Players.Length - first));
            // The status text shows only when this page has no rows and there are score details to
            // show.
            status.gameObject.SetActive(visibleRows == 0 &&
                !string.IsNullOrEmpty(result.ScoreDetails));
            status.text = result.ScoreDetails;
            for (int i = 0; i < rows.Length; i++)
            {
                PlayerRow row = rows[i];
                row.Root.gameObject.SetActive(i < visibleRows);
                if (i >= visibleRows) continue;
                AwardPlayerRow player = result.Players[first + i];
                int place = player.Place;
                string title = string.IsNullOrEmpty(player.TitleKey) ? ""
                    : "  [" + MvpLocalization.LocalizeTitle(player.TitleKey, japanese) + "]";
                row.Name.text = (solo ? player.Name : "#" + place + "  " + player.Name) + title;
                row.Points.text = japanese
                    ? player.Total.ToString("0.#") + "点"
                    : player.Total.ToString("0.#") + " PTS";
                // Totals of zero or less stay white even at the top, and only places 1 to 3 get
                // gold, silver or bronze.
                row.Points.color = player.Total <= 0f ? Color.white : place == 1 ? Gold :
                    place == 2 ? Silver : place == 3 ? Bronze : Color.white;
                row.Details.text = string.IsNullOrEmpty(player.PointsByCategory)
                    ? (japanese ? "得点対象の行動なし" : "No scoring activity")
                    : FormatCategoryLines(player.PointsByCategory);
            }
            // Height is 82 for the header plus 66 per row. For example, 3 rows give 280, while an
            // empty page is 124 with status and 86 without.
            float visibleHeight = 82f + (visibleRows > 0 ? visibleRows * RowHeight
                : status.gameObject.activeSelf ? 42f : 4f);
            bool hasHighlight = !solo && !string.IsNullOrEmpty(result.Highlight);
            highlight.gameObject.SetActive(hasHighlight);
            if (hasHighlight)
            {
                // The highlight sits 6 below the content and adds 30 to the height.
                highlight.rectTransform.anchoredPosition = new Vector2(15f, -visibleHeight - 6f);
                highlight.text = result.Highlight;
                visibleHeight += 30f;
            }
            // Rounds up: 12 players give 3 pages.
            int pages = (result.Players.Length + PlayersPerPage - 1) / PlayersPerPage;
            string closeHint = deathCounterBridge != null
                ? (japanese ? string.Format(CultureInfo.InvariantCulture, "[{0}] 詳細閉", Plugin.detailsKey.Value.MainKey)
                           : string.Format(CultureInfo.InvariantCulture, "[{0}] Close", Plugin.detailsKey.Value.MainKey))
                : (japanese ? string.Format(CultureInfo.InvariantCulture, "[{0}] 表示切替", Plugin.toggleKey.Value.MainKey)
                           : string.Format(CultureInfo.InvariantCulture, "[{0}] Toggle", Plugin.toggleKey.Value.MainKey));
            pageHint.rectTransform.anchoredPosition = new Vector2(15f, -visibleHeight - 6f);
            pageHint.text = pages > 1
                ? string.Format(CultureInfo.InvariantCulture, "{0}   {1}/{2}  PGUP/PGDN",
                    closeHint, page + 1, pages)
                : closeHint;
            pageHint.gameObject.SetActive(true);
            // Adds 32 for the hint line, so 3 rows with a highlight give 310 + 32 = 342.
            panel.sizeDelta = new Vector2(PanelWidth, visibleHeight + 32f);
        }

        /// <summary>
        /// Splits the category text on triple spaces and wraps entries containing " -" as penalties
        /// in red rich-text colour. Up to four entries stay on one line. With both kinds present,
        /// line one holds up to five positives and line two the remaining positives followed by
        /// penalties. Otherwise the split is four and the rest in the original order. For example,
        /// 4 positives and 2 penalties become the 4 positives over the 2 penalties.
        /// </summary>
        private static string FormatCategoryLines(string details)
        {
            string[] parts = details.Split(new[] { "   " }, StringSplitOptions.RemoveEmptyEntries);
            List<string> positive = new List<string>(parts.Length);
            List<string> penalties = new List<string>(parts.Length);
            string[] values = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i];
                bool penalty = part.Contains(" -");
                values[i] = penalty ? "<color=#F28B82>" + part + "</color>" : part;
                if (penalty) penalties.Add(values[i]);
                else positive.Add(values[i]);
            }
            if (parts.Length <= CategoriesPerLine)
                return string.Join("   ", values);
            if (positive.Count > 0 && penalties.Count > 0)
            {
                int first = Math.Min(5, positive.Count);
                string firstLine = string.Join("   ", positive.GetRange(0, first));
                List<string> secondParts = new List<string>(positive.Count - first + penalties.Count);
                for (int i = first; i < positive.Count; i++) secondParts.Add(positive[i]);
                secondParts.AddRange(penalties);
                return firstLine + "\n" + string.Join("   ", secondParts);
            }
            return string.Join("   ", values, 0, CategoriesPerLine) + "\n" +
                string.Join("   ", values, CategoriesPerLine, values.Length - CategoriesPerLine);
        }

        /// <summary>
        /// Tries OS fonts in an order that depends on the language, then falls back to a built-in
        /// font. ownsFont is true only for a created font, so OnDestroy never destroys a built-in
        /// one. If no font is found it throws before creating anything, and canvas stays null so a
        /// later Render tries again.
        /// </summary>
        private void Build(bool japanese)
        {
            string[] candidates = japanese
                ? new[] { "Yu Gothic UI", "Meiryo", "Arial", "Liberation Sans" }
                : new[] { "Arial", "Yu Gothic UI", "Meiryo", "Liberation Sans" };
            font = Font.CreateDynamicFontFromOSFont(candidates, 20);
            ownsFont = font != null;
            if (font == null)
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ??
                       Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null) throw new InvalidOperationException("Unity built-in font missing");
            // A 1x1 white texture backs every Image so that the colour alone tints it, and Apply
            // with true drops its CPU-side copy.
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply(false, true);
            sprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(.5f, .5f));

            GameObject go = new GameObject("REPO MVP Results Canvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            go.transform.SetParent(transform, false);
            canvas = go.GetComponent<Canvas>();
            // Keep a high-sorted overlay for the round-end UI.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32001;
            // Starts disabled, and only Update enables it.
            canvas.enabled = false;
            CanvasScaler scaler = go.GetComponent<CanvasScaler>();
            // Scales from a 1280x720 reference, weighting width and height equally.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = .5f;

            // The initial height of 140 is replaced by Render, and the anchor and position by
            // Update.
            panel = Block(go.transform, "MVP panel", new Color(.025f, .055f, .060f, .96f), Vector2.zero, new Vector2(PanelWidth, 140f));
            Block(panel, "Top accent", new Color(.55f, .87f, .73f), Vector2.zero, new Vector2(PanelWidth, 3f));
            header = Label(panel, "Level", 14, SoftText, new Vector2(15f, -12f), new Vector2(536f, 22f));
            mvp = Label(panel, "MVP", 21, Gold, new Vector2(15f, -37f), new Vector2(536f, 44f));
            status = Label(panel, "Result status", 14, SoftText, new Vector2(15f, -82f), new Vector2(536f, 40f));
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows stack 66 apart from y = -82 with a 3-pixel gap, and alternate rows use a
                // lower alpha.
                RectTransform row = Block(panel, "Player result " + (i + 1),
                    new Color(.09f, .16f, .17f, i % 2 == 0 ? .94f : .60f),
                    new Vector2(12f, -82f - i * RowHeight), new Vector2(542f, RowHeight - 3f));
                rows[i] = new PlayerRow
                {
                    Root = row,
                    Name = Label(row, "Player name", 16, Color.white, new Vector2(10f, -5f), new Vector2(410f, 22f)),
                    Points = Label(row, "Total points", 17, Color.white, new Vector2(426f, -4f), new Vector2(105f, 24f), TextAnchor.UpperRight),
                    Details = Label(row, "Points by category", 13, SoftText, new Vector2(10f, -28f), new Vector2(520f, 34f))
                };
                // Only the details label allows rich text, because FormatCategoryLines emits
                // colour tags, and every other label shows tags in names literally.
                rows[i].Details.supportRichText = true;
            }
            // Render sets the highlight and hint positions, because they depend on the row count.
            highlight = Label(panel, "Highlight", 15, HighlightMint, Vector2.zero, new Vector2(536f, 24f));
            pageHint = Label(panel, "Pagination", 13, SoftText, Vector2.zero, new Vector2(536f, 20f), TextAnchor.UpperRight);
        }

        /// <summary>
        /// Needs sprite to exist first, and the image does not take raycasts, so the board never
        /// blocks clicks.
        /// </summary>
        private RectTransform Block(Transform parent, string name, Color color, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            Place(image.rectTransform, position, size);
            return image.rectTransform;
        }

        /// <summary>
        /// Uses the font field, so it must run after the font is chosen. Text is bold, wraps
        /// horizontally and truncates vertically.
        /// </summary>
        private Text Label(Transform parent, string name, int size, Color color, Vector2 position, Vector2 dimensions,
            TextAnchor alignment = TextAnchor.UpperLeft)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = color;
            text.alignment = alignment;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.supportRichText = false;
            text.raycastTarget = false;
            Place(text.rectTransform, position, dimensions);
            return text;
        }

        /// <summary>
        /// Anchors and pivots at the parent's top-left, so positions are offsets from that corner
        /// and negative y goes down.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 position, Vector2 dimensions)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
        }

        /// <summary>
        /// Releases what Build created; the font is destroyed only if this component created it.
        /// </summary>
        private void OnDestroy()
        {
            if (sprite != null) Destroy(sprite);
            if (pixel != null) Destroy(pixel);
            if (ownsFont && font != null) Destroy(font);
        }
    }
}
