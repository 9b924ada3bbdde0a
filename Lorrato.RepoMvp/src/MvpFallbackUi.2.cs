/*
 * Draws a screen-overlay results panel for the latest award result and optionally forwards a short
 * summary to a method found by reflection on an external plugin type. Update reads keys every
 * frame but does the heavier work at most every half second: it resolves the bridge method once,
 * re-localizes and forwards the result when the runtime revision or language changes, decides
 * visibility, and re-renders when the localized result or page changes. The canvas is built lazily
 * on the first render, and up to five player rows are reused across pages switched with PageUp and
 * PageDown. OnDestroy frees the texture, sprite and any font that Build created.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoMvp
{
    internal sealed class MvpFallbackUi : MonoBehaviour
    {
        /// <summary>
        /// Throttle for the polling work; setting pollAt to 0 elsewhere forces the next frame to
        /// poll at once.
        /// </summary>
        private const float UiPollSeconds = 0.5f;
        /// <summary>
        /// With 12 players this gives pages 0, 1 and 2, the last holding two rows.
        /// </summary>
        private const int PlayersPerPage = 5;
        /// <summary>
        /// Used both to stack the rows in Build and to size the panel in Render, so the two must
        /// stay consistent.
        /// </summary>
        private const float RowHeight = 66f;
        private const float PanelWidth = 566f;
        private static readonly Color SoftText = new Color(0.72f, 0.84f, 0.83f);
        private static readonly Color Gold = new Color(1.00f, 0.86f, 0.53f);
        private static readonly KeyboardShortcut PreviousPage = new KeyboardShortcut(KeyCode.PageUp);
        private static readonly KeyboardShortcut NextPage = new KeyboardShortcut(KeyCode.PageDown);

        private sealed class PlayerRow
        {
            internal RectTransform Root;
            internal Text Name;
            internal Text Points;
            internal Text Details;
        }

        private Canvas canvas;
        private RectTransform panel;
        /// <summary>
        /// Fixed pool of row views filled by Build and rewritten by Render for whichever page is
        /// current.
        /// </summary>
        private readonly PlayerRow[] rows = new PlayerRow[PlayersPerPage];
        private Text header;
        private Text mvp;
        private Text status;
        private Text oops;
        private Text pageHint;
        private Font font;
        private bool ownsFont;
        private Texture2D pixel;
        private Sprite sprite;
        private MethodInfo deathCounterBridge;
        /// <summary>
        /// Set after the first lookup even when nothing is found; ReadInput ignores keys until
        /// then, because which keys apply depends on whether the bridge exists.
        /// </summary>
        private bool bridgeResolved;
        private bool hotkeyVisible = true;
        private bool sharedDetailsVisible;
        private bool inTruck;
        private float pollAt;
        private float gameOverShowUntil;
        /// <summary>
        /// Starts at -1 so the first poll takes the revision-change path unless DisplayRevision is
        /// itself -1.
        /// </summary>
        private int shownRevision = -1;
        private bool shownJapanese;
        private int page;
        /// <summary>
        /// Starts at -1 so the first visible poll always renders.
        /// </summary>
        private int renderedPage = -1;
        private AwardDisplay localizedDisplay;
        private AwardDisplay renderedDisplay;

        private void Update()
        {
            ReadInput();
            // Input is read before the throttle check, so a key press is caught on any frame.
            if (Time.unscaledTime < pollAt) return;
            pollAt = Time.unscaledTime + UiPollSeconds;
            try
            {
                ResolveBridge();
                bool japanese = MvpLocalization.IsJapanese();
                AwardDisplay result = MvpRuntime.LastDisplay;
                // A new result resets to the first page, hides the shared details and, for a
                // game-over result, opens a 15-second window in which it may be shown outside the
                // truck.
                if (shownRevision != MvpRuntime.DisplayRevision)
                {
                    page = 0;
                    sharedDetailsVisible = false;
                    gameOverShowUntil = result != null && result.GameOver ? Time.unscaledTime + 15f : 0f;
                }
                // A language change alone also re-localizes, and every new localized result is
                // forwarded to the bridge.
                if (shownRevision != MvpRuntime.DisplayRevision || shownJapanese != japanese)
                {
                    localizedDisplay = result == null ? null : MvpLocalization.Localize(result, japanese, FindObjectsOfType<CurrencyUI>());
                    SendCompactSummary(localizedDisplay);
                    shownRevision = MvpRuntime.DisplayRevision;
                    shownJapanese = japanese;
                }
                inTruck = IsTruck();
                if (!inTruck) sharedDetailsVisible = false;
                // The game-over panel appears outside gameplay levels within the 15-second window;
                // in the truck it appears this way only when no bridge exists.
                bool fallbackDuringLevel = result != null && result.GameOver
                    && Time.unscaledTime < gameOverShowUntil
                    && !Plugin.IsGameplayLevel()
                    && (deathCounterBridge == null || !inTruck);
                // In the truck the panel shows whenever there is no bridge, or with a bridge only
                // after the details key has been pressed.
                bool shouldShow = localizedDisplay != null && hotkeyVisible &&
                    ((inTruck && (deathCounterBridge == null || sharedDetailsVisible)) || fallbackDuringLevel);
                // The localized result is compared by reference, so rendering happens once per new
                // localization or page change, not on every poll.
                if (shouldShow && localizedDisplay != null
                    && ((object)renderedDisplay != localizedDisplay || renderedPage != page))
                {
                    Render(localizedDisplay, japanese);
                    renderedDisplay = localizedDisplay;
                    renderedPage = page;
                }
                if (canvas != null)
                {
                    if (shouldShow)
                    {
                        // With a bridge in the truck the panel sits top-left; otherwise it is
                        // anchored top-right.
                        bool compact = inTruck && deathCounterBridge != null;
                        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(compact ? 0f : 1f, 1f);
                        panel.anchoredPosition = compact ? new Vector2(22f, -145f) : new Vector2(-22f, -90f);
                    }
                    canvas.enabled = shouldShow;
                }
            }
            catch (Exception error)
            {
                Plugin.Log?.LogError("[MVP] Results UI: " + error);
                if (canvas != null) canvas.enabled = false;
                pollAt = Time.unscaledTime + 3f;
            }
        }

        private void ReadInput()
        {
            if (!bridgeResolved) return;
            // The toggle key applies only without a bridge; with a bridge, visibility in the truck
            // is driven by the details key.
            if (deathCounterBridge == null && Plugin.toggleKey.Value.IsDown())
            {
                hotkeyVisible = !hotkeyVisible;
                pollAt = 0f;
            }
            if (deathCounterBridge != null && inTruck && MvpRuntime.LastDisplay != null
                && Plugin.detailsKey.Value.IsDown())
            {
                sharedDetailsVisible = !sharedDetailsVisible;
                pollAt = 0f;
            }
            if (canvas == null || !canvas.enabled || localizedDisplay == null) return;
            int direction = PreviousPage.IsDown() ? -1 : NextPage.IsDown() ? 1 : 0;
            // Last page index, for example 12 players give (11)/5 = 2; 0 players give (-1)/5 = 0
            // in integer division.
            int last = Math.Max(0, (localizedDisplay.Players.Length - 1) / PlayersPerPage);
            // Clamps to 0..last, so PageUp on the first page or PageDown on the last changes
            // nothing.
            int next = Math.Max(0, Math.Min(last, page + direction));
            if (next == page) return;
            page = next;
            pollAt = 0f;
        }

        private void ResolveBridge()
        {
            if (bridgeResolved) return;
            Type plugin = AccessTools.TypeByName("Lorrato.RepoDeathCounter.Plugin");
            // Prefers the detailed method and falls back to the shorter one when only that exists.
            deathCounterBridge = plugin == null ? null :
                AccessTools.Method(plugin, "SetLastLevelAwardsDetailed") ??
                AccessTools.Method(plugin, "SetLastLevelAwards");
            bridgeResolved = true;
        }

        private void SendCompactSummary(AwardDisplay result)
        {
            MethodInfo method = deathCounterBridge;
            if (method == null) return;
            object[] arguments = { result?.Level ?? "", result?.Mvp ?? "", result?.Reverse ?? "" };
            // A five-parameter target also receives score details and rankings; any other target
            // gets the three strings.
            if (method.GetParameters().Length == 5)
                arguments = new[] { arguments[0], arguments[1], arguments[2], result?.ScoreDetails ?? "", result?.Rankings ?? "" };
            method.Invoke(null, arguments);
        }

        private static bool IsTruck()
        {
            // Being in the lobby level counts as the truck; any exception while reading the run
            // state is treated as not in the truck.
            try { return RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelLobby; }
            catch { return false; }
        }

        private void Render(AwardDisplay result, bool japanese)
        {
            // First render builds the whole canvas, so every field below is set from here on.
            if (canvas == null) Build();
            header.text = MvpLocalization.HeaderPrefix(japanese) + result.Level;
            bool solo = result.Players.Length == 1;
            mvp.text = solo ? (japanese ? "ソロ成績" : "Solo result") : result.Mvp;
            int firstPlayer = page * PlayersPerPage;
            // For example 12 players on page 2 start at index 10 and show min(5, 2) = 2 rows.
            int visible = Math.Max(0, Math.Min(PlayersPerPage, result.Players.Length - firstPlayer));
            // The status line appears only on a page with no rows and when there is score detail
            // text to show.
            status.gameObject.SetActive(visible == 0 && !string.IsNullOrEmpty(result.ScoreDetails));
            status.text = result.ScoreDetails;
            for (int row = 0; row < rows.Length; row++)
            {
                PlayerRow view = rows[row];
                view.Root.gameObject.SetActive(row < visible);
                if (row >= visible) continue;
                AwardPlayerRow player = result.Players[firstPlayer + row];
                int place = player.Place;
                view.Name.text = solo ? player.Name : $"#{place}  {player.Name}";
                view.Points.text = japanese ? $"{player.Total:0.#}点" : $"{player.Total:0.#} PTS";
                // Gold marks the first place only with a positive total, so a tie at zero stays
                // white.
                view.Points.color = place == 1 && player.Total > 0f ? Gold : Color.white;
                view.Details.text = string.IsNullOrEmpty(player.PointsByCategory)
                    ? (japanese ? "得点対象の行動なし" : "No scoring activity")
                    : FormatCategoryLines(player.PointsByCategory);
            }
            bool scoreStatus = status.gameObject.activeSelf;
            // Panel body height: 82 for the header area plus the rows, for example 3 rows give 82
            // + 198 = 280; with no rows it leaves 42 for the status line or 4 without it.
            float rowHeight = 82f + (visible > 0 ? visible * RowHeight : (scoreStatus ? 42f : 4f));
            oops.rectTransform.anchoredPosition = new Vector2(15f, -rowHeight - 8f);
            oops.text = result.Reverse;
            oops.gameObject.SetActive(!solo);
            // Ceiling division: 12 players give 3 pages, 5 give 1, none give 0.
            int pages = (result.Players.Length + PlayersPerPage - 1) / PlayersPerPage;
            pageHint.rectTransform.anchoredPosition = new Vector2(15f, -rowHeight - 47f);
            pageHint.text = pages > 1 ? $"{page + 1}/{pages}   PGUP / PGDN" : "";
            pageHint.gameObject.SetActive(pages > 1);
            // Extra height leaves room for the reverse line and page hint (70), only a small
            // margin for a solo result (10), or the reverse line alone (52).
            panel.sizeDelta = new Vector2(PanelWidth, rowHeight + (pages > 1 ? 70f : solo ? 10f : 52f));
        }

        /// <summary>
        /// Splits on three-space separators and puts the first four categories on one line and the
        /// rest on a second; for example six parts become 4 + 2, while four or fewer return the
        /// input unchanged.
        /// </summary>
        private static string FormatCategoryLines(string details)
        {
            string[] parts = details.Split(new[] { "   " }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 4) return details;
            return string.Join("   ", parts, 0, 4) + "\n" + string.Join("   ", parts, 4, parts.Length - 4);
        }

        private void Build()
        {
            font = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Yu Gothic UI", "Meiryo", "Liberation Sans" }, 20);
            // Marks the font as created here, so OnDestroy destroys it but never a built-in
            // resource font.
            ownsFont = font != null;
            if (font == null) font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf") ??
                Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null) throw new InvalidOperationException("Unity built-in font missing");

            // A single white pixel lets each Image render as a solid block tinted by its color.
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply(false, true);
            sprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));

            var root = new GameObject("REPO MVP Results Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases with lower order.
            canvas.sortingOrder = 32001;
            canvas.enabled = false;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scales against a 1280x720 reference, weighting width and height equally.
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 0.5f;

            panel = Block(root.transform, "MVP panel", new Color(0.025f, 0.055f, 0.06f, 0.96f), Vector2.zero,
                new Vector2(PanelWidth, 140f));
            Block(panel, "Top accent", new Color(0.55f, 0.87f, 0.73f), Vector2.zero, new Vector2(PanelWidth, 3f));
            header = Label(panel, "Level", 14, SoftText, new Vector2(15f, -12f), new Vector2(536f, 22f));
            mvp = Label(panel, "MVP", 21, Gold, new Vector2(15f, -37f), new Vector2(536f, 44f));
            status = Label(panel, "Result status", 14, SoftText, new Vector2(15f, -82f), new Vector2(536f, 40f));
            for (int row = 0; row < rows.Length; row++)
            {
                // Rows stack downward from y = -82 at RowHeight spacing, with alternating opacity
                // for contrast.
                var rowRoot = Block(panel, "Player result " + (row + 1), new Color(0.09f, 0.16f, 0.17f, row % 2 == 0 ? 0.94f : 0.60f),
                    new Vector2(12f, -82f - row * RowHeight), new Vector2(542f, RowHeight - 3f));
                rows[row] = new PlayerRow
                {
                    Root = rowRoot,
                    Name = Label(rowRoot, "Player name", 16, Color.white, new Vector2(10f, -5f), new Vector2(410f, 22f)),
                    Points = Label(rowRoot, "Total points", 17, Color.white, new Vector2(426f, -4f), new Vector2(105f, 24f), TextAnchor.UpperRight),
                    Details = Label(rowRoot, "Points by category", 13, SoftText, new Vector2(10f, -28f), new Vector2(520f, 34f))
                };
            }
            // Placed at the origin here; Render moves this and the page hint below the visible
            // rows.
            oops = Label(panel, "OOPS CHAMP", 15, new Color(1.0f, 0.68f, 0.61f), Vector2.zero, new Vector2(536f, 40f));
            pageHint = Label(panel, "Pagination", 13, SoftText, Vector2.zero, new Vector2(536f, 19f), TextAnchor.UpperRight);
        }

        /// <summary>
        /// Creates a solid colored block from the shared sprite, so Build must create the sprite
        /// before calling it.
        /// </summary>
        private RectTransform Block(Transform parent, string name, Color color, Vector2 position, Vector2 size)
        {
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            gameObject.transform.SetParent(parent, false);
            Image image = gameObject.GetComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            // Raycasts are off so the overlay never blocks clicks meant for the game UI beneath.
            image.raycastTarget = false;
            Place(image.rectTransform, position, size);
            return image.rectTransform;
        }

        private Text Label(Transform parent, string name, int size, Color color, Vector2 position, Vector2 dimensions,
            TextAnchor alignment = TextAnchor.UpperLeft)
        {
            // Rich text is off so player names are drawn literally, and overflow below the box is
            // truncated.
            var gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            gameObject.transform.SetParent(parent, false);
            Text text = gameObject.GetComponent<Text>();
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
        /// Top-left anchor and pivot make positions offsets from the parent's top-left corner, with
        /// negative y going down.
        /// </summary>
        private static void Place(RectTransform rect, Vector2 position, Vector2 dimensions)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = dimensions;
        }

        /// <summary>
        /// Frees the objects Build created; the font is destroyed only when this component made it.
        /// </summary>
        private void OnDestroy()
        {
            if (sprite != null) Destroy(sprite);
            if (pixel != null) Destroy(pixel);
            if (ownsFont && font != null) Destroy(font);
        }
    }
}
