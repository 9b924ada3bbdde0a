/*
 * Draws a screen-space scoreboard of per-player death counts and keeps it current with little
 * work. Update polls ten times a second, hides the canvas outside the lobby, and folds every input
 * that affects the picture into a 64-bit signature so that Render only runs when that signature
 * changes. Render reads the sorted lines from Plugin and places the header, total badge, empty
 * message or one page of rows, and a page footer, using top-left pixel coordinates through
 * SetRect. The UI objects are built once, the row views are pooled and grown on demand, and one
 * shared white sprite is tinted for every coloured area.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Lorrato.RepoDeathCounter
{
    internal sealed class DeathCounterOverlay : MonoBehaviour
    {
        private const float Margin = 20f;
        private const float TruckHudSafeTop = 100f;
        private const float Padding = 12f;
        private const float ColumnGap = 8f;
        private const float RowGap = 4f;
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
        private readonly List<RowView> rows = new List<RowView>();
        private Texture2D pixel;
        private Sprite sprite;
        private Font font;
        private float nextPoll;
        /// <summary>
        /// Hash of the inputs used by the last successful Render; it only counts while hasSignature
        /// is true, so clearing that flag forces the next poll to redraw.
        /// </summary>
        private ulong lastSignature;
        private bool hasSignature;

        private void Awake() { CreateUi(); }

        private void Update()
        {
            // The throttle uses unscaled time, so polling continues even when the game's time
            // scale is zero.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.1f;
            try
            {
                bool inLobby = Plugin.showOverlay.Value && Plugin.IsInTruckLobby();
                // Awake may have failed, for example when no font was found, which leaves canvas
                // null, so creation is retried here on every poll.
                if (canvas == null) CreateUi();
                if (canvas == null) return;
                if (!inLobby)
                {
                    canvas.enabled = false;
                    // Clearing the flag makes the overlay redraw when the lobby is entered again,
                    // even if no data changed while it was hidden.
                    hasSignature = false;
                    return;
                }
                canvas.enabled = true;
                var signature = Signature();
                // An unchanged signature means the last rendered layout is still correct, so the
                // frame skips all layout and text measurement.
                if (hasSignature && signature == lastSignature) return;
                Render();
                lastSignature = signature;
                hasSignature = true;
            }
            catch (Exception ex)
            {
                Plugin.TrackerErr("[DeathCounter] Scoreboard refresh failed: " + ex);
                if (canvas != null) canvas.enabled = false;
                hasSignature = false;
                nextPoll = Time.unscaledTime + 3f;
            }
        }

        private ulong Signature()
        {
            ulong h = 1469598103934665603ul;
            // Each int is XORed in and then multiplied with wrapping arithmetic. The uint cast
            // folds negative values in by their bit pattern.
            void Add(int v) { unchecked { h = (h ^ (uint)v) * 1099511628211ul; } }
            void AddString(string s)
            {
                // A null string adds -1 while an empty one adds only the 0 terminator, so the two
                // hash differently. The terminator also keeps "ab","c" distinct from "a","bc".
                if (s == null) { Add(-1); return; }
                foreach (var ch in s) Add(ch);
                Add(0);
            }
            Add(Screen.width); Add(Screen.height);
            GetPageCapacity(out int rowsPerColumn, out int maxColumns);
            // The current page index is hashed only when the lines cannot fit on one page. At 8
            // seconds per page, time 17.3 gives index 2, so a multi-page board redraws once per
            // page turn and a single-page board never redraws from time alone.
            bool isMultiPage = Plugin.DeathCountsBySteamId.Count > rowsPerColumn * maxColumns;
            Add(isMultiPage ? Mathf.FloorToInt(Time.unscaledTime / PageSeconds) : 0);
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
            // The entry count is hashed ahead of the entries, so adding or removing a player
            // changes the hash even when the per-entry values would fold to the same result.
            Add(Plugin.DeathCountsBySteamId.Count);
            foreach (var kv in Plugin.DeathCountsBySteamId)
            {
                AddString(kv.Key);
                Add(kv.Value);
                Plugin.PlayerNamesBySteamId.TryGetValue(kv.Key, out var n); AddString(n);
            }
            return h;
        }

        private void CreateUi()
        {
            if (canvas != null) return;
            // A rebuild after the canvas was destroyed drops the destroyed rows and frees the old
            // texture and sprite.
            rows.Clear();
            if(sprite!=null) Destroy(sprite); if(pixel!=null) Destroy(pixel);
            // OS fonts are tried first, then Unity's built-in fonts. Throwing here happens before
            // canvas is assigned, so Update sees null and calls CreateUi again.
            font = Font.CreateDynamicFontFromOSFont(new[]{"Yu Gothic UI","Meiryo","MS Gothic","Arial","Liberation Sans"},20);
            if (font==null) font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            if (font==null) font=Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font==null) throw new InvalidOperationException("Unity built-in font unavailable");
            // A single white pixel backs every Image, and each area gets its colour from
            // Image.color. Apply with makeNoLongerReadable true uploads it to the GPU and drops
            // the CPU copy.
            pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "DeathCounter shared UI pixel", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            pixel.SetPixel(0, 0, Color.white);
            pixel.Apply(false, true);
            sprite = Sprite.Create(pixel, new Rect(0f, 0f, 1f, 1f), new Vector2(.5f,.5f));
            sprite.name = "DeathCounter shared UI sprite";
            var co = new GameObject("DeathCounter Canvas", typeof(RectTransform), typeof(Canvas));
            co.transform.SetParent(transform, false);
            canvas = co.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            canvas.pixelPerfect = true;
            // The canvas starts hidden; only Update turns it on, and only while in the lobby.
            canvas.enabled = false;
            // Every element is a child of the panel, or of an element inside it, so SetRect
            // positions inside Render are relative to the panel's top-left corner.
            panelImage = MakeImage(co.transform, "Scoreboard panel", new Color(0.025f,0.030f,0.040f,0.94f));
            panel = panelImage.rectTransform;
            accentImage = MakeImage(panel, "Red accent", new Color(0.92f,0.10f,0.12f,1f));
            headerImage = MakeImage(panel, "Header", new Color(0.065f,0.075f,0.095f,0.98f));
            titleText = MakeText(panel, "Title", TextAnchor.MiddleLeft, FontStyle.Bold);
            subtitleText = MakeText(panel, "Player count", TextAnchor.MiddleLeft);
            totalImage = MakeImage(panel, "Total badge", new Color(0.48f,0.045f,0.065f,0.96f));
            totalText = MakeText(totalImage.transform, "Total text", TextAnchor.MiddleCenter, FontStyle.Bold);
            emptyImage = MakeImage(panel, "Empty row", new Color(1f,1f,1f,0.045f));
            emptyText = MakeText(emptyImage.transform, "Empty text", TextAnchor.MiddleCenter);
            dividerImage = MakeImage(panel, "Page divider", new Color(1f,1f,1f,0.14f));
            pageText = MakeText(panel, "Page text", TextAnchor.MiddleCenter);
        }

        private Image MakeImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            // raycastTarget is off so the overlay never takes clicks meant for the game UI
            // underneath.
            var image = go.GetComponent<Image>(); image.sprite = sprite; image.type = Image.Type.Simple; image.color = color; image.raycastTarget = false;
            return image;
        }

        private Text MakeText(Transform parent, string name, TextAnchor alignment, FontStyle style = FontStyle.Normal)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
            go.transform.SetParent(parent, false);
            // Rich text is off so player names containing markup tags are shown literally.
            // Vertical truncation keeps text inside its rect.
            var t = go.GetComponent<Text>(); t.font = font; t.fontStyle = style; t.fontSize = 20; t.alignment = alignment; t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate; t.supportRichText = false; t.raycastTarget=false; return t;
        }

        /// <summary>
        /// The background is the row root. The marker, badge and name sit inside it, and the count
        /// sits inside the badge, so the count is laid out relative to the badge.
        /// </summary>
        private RowView MakeRow()
        {
            var bg = MakeImage(panel, "Player row", new Color(1f,1f,1f,0.045f));
            var self = MakeImage(bg.transform, "Self marker", Color.yellow);
            var badge = MakeImage(bg.transform, "Death badge", new Color(.48f,.045f,.065f,.96f));
            var row = new RowView { Root = bg.gameObject, Background = bg, SelfBar = self, Badge = badge };
            row.Name = MakeText(bg.transform, "Player name", TextAnchor.MiddleLeft);
            row.Count = MakeText(badge.transform, "Death count", TextAnchor.MiddleCenter, FontStyle.Bold);
            return row;
        }

        /// <summary>
        /// On screens shorter than 620 px the larger top offset would waste too much height, so the
        /// normal margin is used instead.
        /// </summary>
        private static float TopMargin => Screen.height < 620 ? Margin : TruckHudSafeTop;

        /// <summary>
        /// The row and header height formulas must match those in Render; otherwise the page
        /// capacity used for the signature would differ from the layout. Example at 1920x1080,
        /// title 24, item 18: rowHeight 32, panelHeight 72, visible height 1080-100-20-72-52=836,
        /// rows floor(840/36)=23 capped to 10, columns floor((1880-24+8)/248)=7 capped to 2, giving
        /// 20 rows per page.
        /// </summary>
        private static void GetPageCapacity(out int rowsPerColumn, out int maxColumns)
        {
            int titleSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100);
            int itemSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            float rowHeight = Mathf.Max(30f, itemSize + 14f);
            float panelHeight = Mathf.Max(titleSize + 46f, 72f);
            float maximumVisibleHeight = Screen.height - TopMargin - Margin - panelHeight - 52f;
            int allHeightRows = Mathf.Max(1, Mathf.FloorToInt((maximumVisibleHeight + RowGap) / (rowHeight + RowGap)));
            rowsPerColumn = Mathf.Min(PreferredRowsPerColumn, allHeightRows);
            float maximumVisibleWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            int allWidthColumns = Mathf.Max(1, Mathf.FloorToInt((maximumVisibleWidth - Padding * 2f + ColumnGap) / (240f + ColumnGap)));
            maxColumns = Mathf.Min(MaxColumnsPerPage, allWidthColumns);
        }

        private void Render()
        {
            var lines = Plugin.BuildSortedLines();
            // The total is summed into a long so that adding the counts cannot overflow an int.
            long total = 0; foreach (var line in lines) total += line.Count;
            int titleSize = Mathf.Clamp(Plugin.titleFontSize.Value, 6, 100);
            int itemSize = Mathf.Clamp(Plugin.itemFontSize.Value, 6, 100);
            Color titleColor = Plugin.ParseColor(Plugin.titleColorHex.Value, Color.red);
            Color itemColor = Plugin.ParseColor(Plugin.itemColorHex.Value, Color.white);
            // When the self colour cannot be parsed, the self row uses the item colour and stands
            // out only by its bold name and marker bar.
            Color selfColor = Plugin.ParseColor(Plugin.selfColorHex.Value, itemColor);
            bool right = Plugin.overlayCorner.Value == OverlayCorner.TopRight || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            bool bottom = Plugin.overlayCorner.Value == OverlayCorner.BottomLeft || Plugin.overlayCorner.Value == OverlayCorner.BottomRight;
            float rowHeight = Mathf.Max(30f, itemSize+14f), headerHeight=Mathf.Max(72f,titleSize+46f);
            float maximumVisibleWidth = Mathf.Max(180f, Screen.width - Margin * 2f);
            GetPageCapacity(out int rowsPerColumn,out int maxColumnsPerPage);
            DeathCounterCore.CalculateOverlayPage(
                    lines.Count,
                    rowsPerColumn,
                    maxColumnsPerPage,
                    Mathf.FloorToInt(Time.unscaledTime / PageSeconds),
                    out int zeroBasedPage,
                    out int pageCount,
                    out int startIndex,
                    out int pageRows,
                    out int columnsPerPage);
            // Columns are between 140 and 280 px wide. At 1880 px of usable width with 2 columns,
            // (1880-24-8)/2=924, so the width is capped at 280 and the panel is 24+560+8=592 wide.
            float columnWidth = Mathf.Min(280f, (maximumVisibleWidth - Padding * 2f - ColumnGap * (columnsPerPage - 1)) / columnsPerPage);
            columnWidth = Mathf.Max(140f, columnWidth);
            // Rows fill one column top to bottom before moving to the next. For example, 13 rows
            // in 2 columns gives 7 per column, with indices 0-6 on the left and 7-12 on the right.
            int rowsPerFullPage = lines.Count == 0 ? 1 : Mathf.Max(1, Mathf.CeilToInt(pageRows / (float)columnsPerPage));
            // With no lines, one 52 px area is reserved for the empty message. Otherwise, for
            // example, 7 rows of 32 px with 4 px gaps gives 248.
            float contentHeight = lines.Count == 0 ? 52f : rowsPerFullPage * rowHeight + (rowsPerFullPage - 1) * RowGap;
            float footerHeight = pageCount > 1 ? 28f : 0f;
            float width = Padding * 2f + columnsPerPage * columnWidth + (columnsPerPage - 1) * ColumnGap;
            float height = headerHeight + 8f + contentHeight + footerHeight + Padding;
            float x = right ? (Screen.width - width) - Margin : Margin;
            float y = bottom ? (Screen.height-height)-Margin : TopMargin;
            // The position is clamped to at least 4 px, so a panel wider or taller than the screen
            // stays anchored near the top-left instead of going off screen.
            SetRect(panel, Mathf.Max(4f,x), Mathf.Max(4f,y), width, height);
            panelImage.color = new Color(.025f,.030f,.040f,.94f);
            SetRect(accentImage, 0f, 0f, width, 3f);
            SetRect(headerImage, 0f, 3f, width, headerHeight-3f);
            titleText.fontSize=titleSize; titleText.color=titleColor; titleText.text=DeathCounterLocalization.Title(); SetRect(titleText, 16f, 8f, width-Padding*2f-8f, titleSize+8f);
            subtitleText.fontSize=Mathf.Clamp(itemSize-7,9,16); subtitleText.color=new Color(.75f,.78f,.83f,1); subtitleText.text=DeathCounterLocalization.SubtitleRecorded(lines.Count);
            float badgeWidth=Mathf.Min(104f,width*.36f);
            // The subtitle narrows by the badge width plus padding when the total badge is shown,
            // so the two do not overlap.
            SetRect(subtitleText,16f,headerHeight-29f,width-Padding*2f-(Plugin.showTotal.Value?badgeWidth+Padding:0),22f);
            totalImage.gameObject.SetActive(Plugin.showTotal.Value);
            if(Plugin.showTotal.Value){ SetRect(totalImage,width-Padding-badgeWidth,headerHeight-34f,badgeWidth,25f); totalText.fontSize=Mathf.Clamp(itemSize-3,10,23); totalText.color=Color.white; totalText.text=DeathCounterLocalization.TotalBadge(total); SetRect(totalText,0,0,badgeWidth,25f);}
            float top=headerHeight+8f;
            emptyImage.gameObject.SetActive(lines.Count==0);
            if(lines.Count==0){ SetRect(emptyImage,Padding,top,columnWidth,contentHeight); emptyText.fontSize=Mathf.Clamp(itemSize-2,10,28); emptyText.color=new Color(itemColor.r,itemColor.g,itemColor.b,.85f); emptyText.text=DeathCounterLocalization.NoDeathsRecorded(); SetRect(emptyText,3f,0f,columnWidth-6f,contentHeight);}            
            while(rows.Count<pageRows) rows.Add(MakeRow());
            string localId=Plugin.GetLocalSteamId();
            for(int i=0;i<rows.Count;i++)
            {
                var row=rows[i]; row.Root.SetActive(i<pageRows); if(i>=pageRows) continue;
                // startIndex+i must stay below lines.Count, so the startIndex and pageRows from
                // CalculateOverlayPage have to describe a slice that lies inside lines.
                int absoluteIndex=startIndex+i; var line=lines[absoluteIndex];
                int pageColumn=i/rowsPerFullPage; int pageRow=i%rowsPerFullPage;
                float columnX=Padding+pageColumn*(columnWidth+ColumnGap);
                float rowY=top+pageRow*(rowHeight+RowGap);
                SetRect(row.Background,columnX,rowY,columnWidth,rowHeight);
                bool self=Plugin.highlightSelf.Value && line.SteamId==localId;
                // Stripes alternate by the absolute list index rather than the on-page index, so a
                // player's shade stays the same across page turns.
                row.Background.color=self?new Color(1f,.65f,.05f,.16f):(absoluteIndex&1)==0?new Color(1,1,1,.045f):new Color(1,1,1,.075f);
                row.SelfBar.gameObject.SetActive(self); if(self){row.SelfBar.color=selfColor;SetRect(row.SelfBar,0,0,3,rowHeight);}
                float badgeW=Mathf.Clamp(itemSize*2.35f,42f,74f); SetRect(row.Badge,columnWidth-badgeW-8f,5f,badgeW,rowHeight-10f);
                row.Name.fontSize=itemSize; row.Name.fontStyle=self?FontStyle.Bold:FontStyle.Normal; row.Name.color=self?selfColor:itemColor;
                // FitName measures with the label's current font size and style, so fontSize and
                // fontStyle must be set first, as they are on the line above.
                float nameWidth=columnWidth-badgeW-28f; SetRect(row.Name,Padding,0f,nameWidth,rowHeight); row.Name.text=FitName(line.Name,row.Name,nameWidth);
                row.Count.fontSize=itemSize; row.Count.color=Color.white; row.Count.text=line.Count.ToString();
                SetRect(row.Count,0,0,badgeW,rowHeight-10f);
            }
            dividerImage.gameObject.SetActive(pageCount>1);
            pageText.gameObject.SetActive(pageCount>1);
            if(pageCount>1)
            {
                // The footer sits just below the content; its 28 px is already included in the
                // panel height through footerHeight.
                float footerY=top+contentHeight+7f;
                SetRect(dividerImage,Padding,footerY,width-Padding*2f,1f);
                pageText.fontSize=Mathf.Clamp(itemSize-7,9,16);
                pageText.color=new Color(.75f,.78f,.83f,1);
                pageText.text=DeathCounterLocalization.PageFooter(
                    zeroBasedPage+1,
                    pageCount,
                    startIndex+1,
                    startIndex+pageRows,
                    lines.Count);
                SetRect(pageText,Padding,footerY+3f,width-Padding*2f,Margin);
            }
        }
        /// <summary>
        /// The name is shortened one character at a time with "..." appended until it fits or one
        /// character is left. A name of one character that is too wide becomes "...". The last
        /// attempt is returned even if it is still too wide. The label's text is overwritten while
        /// measuring.
        /// </summary>
        private static string FitName(string name, Text label, float width)
        {
            if(String.IsNullOrEmpty(name)) return DeathCounterLocalization.UnknownPlayer();
            label.text=name; if(label.preferredWidth<=width) return name;
            int count=name.Length; do{count--;label.text=name.Substring(0,count).TrimEnd()+"...";}while(count>1&&label.preferredWidth>width); return label.text;
        }
        private static void SetRect(Graphic graphic,float x,float y,float width,float height)
        { SetRect(graphic.rectTransform,x,y,width,height); }
        /// <summary>
        /// Anchor and pivot both go to the parent's top-left corner, and y is negated so that
        /// positive values move down, as in screen reading order.
        /// </summary>
        private static void SetRect(RectTransform rect,float x,float y,float width,float height)
        { rect.anchorMin=rect.anchorMax=new Vector2(0f,1f); rect.pivot=new Vector2(0f,1f); rect.anchoredPosition=new Vector2(x,-y); rect.sizeDelta=new Vector2(width,height); }
        /// <summary>
        /// The texture and sprite are created at runtime and are not released with the GameObjects,
        /// so they are destroyed here.
        /// </summary>
        private void OnDestroy() { if(sprite!=null) Destroy(sprite); if(pixel!=null) Destroy(pixel); }

        /// <summary>
        /// Holds the pooled pieces of one row so Render can reposition and recolour them without
        /// searching the hierarchy.
        /// </summary>
        private sealed class RowView
        {
            internal GameObject Root;
            internal Image Background;
            internal Image SelfBar;
            internal Image Badge;
            internal Text Name;
            internal Text Count;
        }
    }

}
