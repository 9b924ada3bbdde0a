/*
 * A Unity component that shows the latest award result, polled every half second rather than every
 * frame. On its first poll it looks up, by reflection, a static award method on a companion
 * death-counter plugin. Whenever MvpRuntime.DisplayRevision changes, it passes the newest
 * AwardDisplay to that method. It draws its own overlay panel when there is no companion, or when
 * a panel already exists. Each poll then decides whether the panel is visible: in the truck when
 * toggled on, or for 15 seconds after a game over outside gameplay levels. Any exception is
 * logged, hides the panel and delays the next poll by three seconds.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoMvp
{
    internal sealed class MvpFallbackUi : MonoBehaviour
    {
        private void Update()
        {
            // The hotkey works only once the lookup has run and found no companion. Zeroing pollAt
            // applies the toggle on this same frame instead of up to half a second later.
            if (bridgeResolved && deathCounterBridge == null && Plugin.toggleKey.Value.IsDown())
            {
                hotkeyVisible = !hotkeyVisible;
                pollAt = 0f;
            }
            if (Time.unscaledTime < pollAt)
            {
                return;
            }
            pollAt = Time.unscaledTime + UiPollSeconds;
            try
            {
                if (!bridgeResolved)
                {
                    // The lookup runs once. bridgeResolved is set even when nothing is found, so a
                    // missing companion is not searched for again; the detailed method is
                    // preferred when both exist.
                    Type death = AccessTools.TypeByName("Lorrato.RepoDeathCounter.Plugin");
                    deathCounterBridge = death == null ? null : AccessTools.Method(death, "SetLastLevelAwardsDetailed") ?? AccessTools.Method(death, "SetLastLevelAwards");
                    bridgeResolved = true;
                }
                MethodInfo target = deathCounterBridge;
                // shownRevision starts at -1, so the first poll always processes LastDisplay, even
                // when it is null.
                if (shownRevision != MvpRuntime.DisplayRevision)
                {
                    AwardDisplay result = MvpRuntime.LastDisplay;
                    if (target != null)
                    {
                        // A null result sends three empty strings to the companion.
                        object[] args = new object[] { result?.Level ?? "", result?.Mvp ?? "", result?.Reverse ?? "" };
                        // A five-parameter method also receives score details and rankings; any
                        // other parameter count gets only the three-value array.
                        target.Invoke(null, target.GetParameters().Length == 5 ? new object[] { args[0], args[1], args[2], result?.ScoreDetails ?? "", result?.Rankings ?? "" } : args);
                    }
                    // Example: a game over arriving at t=100 keeps the panel eligible until t=115
                    // of unscaled time; any other result resets the window to 0.
                    gameOverShowUntil = result != null && result.GameOver ? Time.unscaledTime + 15f : 0f;
                    // A canvas built for an earlier game over is redrawn too, even with a companion.
                    if (result != null && (target == null || canvas != null))
                    {
                        Render(result);
                    }
                    shownRevision = MvpRuntime.DisplayRevision;
                }
                AwardDisplay current = MvpRuntime.LastDisplay;
                // The lobby check is only made when there is no companion or the current result is
                // a game over; otherwise truckTop stays false.
                bool truckTop = (target == null || (current != null && current.GameOver)) && IsTruck();
                // With a companion, this also needs truckTop to be false. A game over seen in the
                // truck is therefore left to the companion, and only shown here elsewhere, such as
                // a menu.
                bool gameOverElsewhere = current != null && current.GameOver && Time.unscaledTime < gameOverShowUntil && !Plugin.IsGameplayLevel() && (target == null || !truckTop);
                // The hotkey path needs no companion and the truck; the game-over path works
                // either way.
                bool shouldShow = (hotkeyVisible && current != null && target == null && truckTop) || gameOverElsewhere;
                // The canvas is built lazily here. After that, later revisions redraw it even when
                // a companion exists.
                if (shouldShow && canvas == null && current != null)
                {
                    Render(current);
                }
                // Enabled is written only when it differs from the wanted state.
                if (canvas != null && canvas.enabled != shouldShow)
                {
                    canvas.enabled = shouldShow;
                }
            }
            catch (Exception error)
            {
                Plugin.Log?.LogError("[MVP] Results UI: " + error);
                if (canvas != null)
                {
                    canvas.enabled = false;
                }
                // The back-off keeps a repeating error from being logged twice a second.
                pollAt = Time.unscaledTime + 3f;
            }
        }

        private static bool IsTruck()
        {
            // Any exception, for example before RunManager is set up, counts as not being in the
            // truck.
            try { return RunManager.instance != null && RunManager.instance.levelCurrent == RunManager.instance.levelLobby; }
            catch { return false; }
        }

        private void Render(AwardDisplay result)
        {
            if (canvas == null)
            {
                Build();
            }
            // Build may have thrown, which leaves canvas null, so this second check stops the
            // label writes from failing.
            if (canvas == null)
            {
                return;
            }
            header.text = "LAST LEVEL  /  " + result.Level;
            mvp.text = result.Mvp;
            details.text = result.ScoreDetails;
            rankings.text = result.Rankings;
            reverse.text = result.Reverse;
        }

        private void Build()
        {
            // A missing font throws, and Update's catch then logs the error and backs off.
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null)
            {
                throw new InvalidOperationException("Unity built-in font missing");
            }
            // A 1x1 white texture serves as the panel sprite, so the Image color alone sets the
            // tint and alpha.
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply(false, true);
            sprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
            GameObject root = new GameObject("REPO MVP Results Canvas", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The high sorting order draws the overlay above overlay canvases that use lower
            // orders.
            canvas.sortingOrder = 32001;
            canvas.enabled = false;
            GameObject panel = new GameObject("MVP panel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            panel.transform.SetParent(root.transform, false);
            Image background = panel.GetComponent<Image>();
            background.sprite = sprite;
            background.color = new Color(0.025f, 0.030f, 0.040f, 0.84f);
            background.raycastTarget = false;
            RectTransform rect = background.rectTransform;
            // The panel is pinned to the top-right corner, 20 px from the right edge and 100 px
            // down, and is 480x220 px.
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-20f, -100f);
            rect.sizeDelta = new Vector2(480f, 220f);
            // The five labels are stacked top to bottom, 12 px in from the panel's left edge and
            // 456 px wide.
            header = Label(panel.transform, font, "Level", 15, new Color(1f, 0.35f, 0.35f), new Vector2(12f, -10f), new Vector2(456f, 28f));
            mvp = Label(panel.transform, font, "MVP", 20, new Color(1f, 0.84f, 0.25f), new Vector2(12f, -43f), new Vector2(456f, 32f));
            details = Label(panel.transform, font, "Top score categories", 15, new Color(0.79f, 0.88f, 1f), new Vector2(12f, -83f), new Vector2(456f, 27f));
            rankings = Label(panel.transform, font, "Other top scores", 14, new Color(0.76f, 0.80f, 0.86f), new Vector2(12f, -117f), new Vector2(456f, 27f));
            reverse = Label(panel.transform, font, "OOPS CHAMP", 16, Color.white, new Vector2(12f, -157f), new Vector2(456f, 50f));
        }

        /// <summary>
        /// Each label is anchored to its parent's top-left. Text wraps across its width and is cut
        /// off below its height.
        /// </summary>
        private static Text Label(Transform parent, Font font, string name, int size, Color color, Vector2 position, Vector2 dimensions)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = font;
            text.fontSize = size;
            text.fontStyle = FontStyle.Bold;
            text.color = color;
            text.alignment = TextAnchor.UpperLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false;
            text.rectTransform.anchorMin = text.rectTransform.anchorMax = new Vector2(0f, 1f);
            text.rectTransform.pivot = new Vector2(0f, 1f);
            text.rectTransform.anchoredPosition = position;
            text.rectTransform.sizeDelta = dimensions;
            return text;
        }

        /// <summary>
        /// Only the texture and sprite made in Build are destroyed here. The canvas objects are
        /// children of this object's transform.
        /// </summary>
        private void OnDestroy()
        {
            if (sprite != null)
            {
                Destroy(sprite);
            }
            if (pixel != null)
            {
                Destroy(pixel);
            }
        }

        private const float UiPollSeconds = 0.5f;
        private Canvas canvas;
        private Text header;
        private Text mvp;
        private Text details;
        private Text rankings;
        private Text reverse;
        private Texture2D pixel;
        private Sprite sprite;
        /// <summary>
        /// This stays null when the companion type or both method names are absent.
        /// </summary>
        private MethodInfo deathCounterBridge;
        private bool bridgeResolved;
        private float pollAt;
        private float gameOverShowUntil;
        private int shownRevision = -1;
        private bool hotkeyVisible = true;
    }
}
