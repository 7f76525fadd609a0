/*
 * Draws a list of the player's other game clients in one of two layouts: a full panel with
 * two-line rows (direction arrow, name, state, distance, three labelled vital bars, location) or a
 * compact one line per character. Draw reads the body font size into _uiScale before anything
 * else, so every Px value in the frame scales from that one number. Rows come from a
 * CharactersView; a left click on a row calls the select delegate, and a right click stores the
 * row's target in the menu fields, which DrawMenu, called after the rows in the same frame, works
 * from. The heading delegate is read once per row pass, and every arrow is turned by bearing minus
 * that heading, so it points relative to the player's own facing.
 */
using System;
using System.Numerics;
using ImGuiNET;
using EvriTro.PluginSdk;
using EvriTro.Plugin.Shared;
using EvriTro.Plugin.Shared.DalvizoUi;

namespace EvriTro.Plugin.BelleRen.Characters
{
    /// <summary>
    /// The /rc characters window.
    /// </summary>
    internal sealed partial class CharactersWindow
    {
        private readonly EvriTroHost _host;
        /// <summary>
        /// Receives a character's Id; called only on a left click on a row that is in view, has a
        /// nonzero Id and is not the player's own row.
        /// </summary>
        private readonly Action<uint> _select;
        private readonly Action<string, string> _tell;
        private readonly Action _followMeAll;
        /// <summary>
        /// Read once per row pass. Have false means no heading is known, and rows then show a dot
        /// instead of a rotated arrow.
        /// </summary>
        private readonly Func<(bool Have, float Heading)> _heading;
        /// <summary>
        /// Called with the mode a view-switch button asks for: Minimal from the full panel's top
        /// bar, Full from the compact line's edit button.
        /// </summary>
        private readonly Action<CharactersViewMode> _setView;
        /// <summary>
        /// Optional, and null when the caller leaves it out.
        /// </summary>
        private readonly Action? _useSelectionAll;
        private const string HelpText =
            "Your other characters: every EvriTro client on this PC running the BelleRen plugin.\n\n" +
            "Each row shows health, stamina and mana, what the character is doing, and where it is. The distance " +
            "and direction show when you are both outdoors (or in surface buildings), or in the same dungeon; " +
            "otherwise the row says elsewhere and names the dungeon or gives map coordinates. Characters on " +
            "another server only show their server.\n\n" +
            "Rows stay in alphabetical order. A row that stops updating says so (its client may be frozen).\n\n" +
            "Click a row to select that character in game (when this client can see it). Right-click for " +
            "commands: follow me, stop following, start or stop the macro. They go through BelleRen, so the " +
            "other client's remote command setting (/rn remote) decides whether they run.\n\n" +
            "The arrows-in button (or /rn view minimal) shows one line per character without the frame; its " +
            "pencil (or /rn view full) comes back here. Kept per character.\n\n" +
            "/rc characters opens and closes this window.";

        /// <summary>
        /// Vital bar colours for health, stamina and mana, shared by the full panel's labelled bars
        /// and the compact line's thin bars.
        /// </summary>
        private static readonly uint HpCol = DalvizoUi.Argb(0xFFD93333);
        private static readonly uint StCol = DalvizoUi.Argb(0xFF40D973);
        private static readonly uint MpCol = DalvizoUi.Argb(0xFF268CF2);
        private static readonly uint BarBg = DalvizoUi.Argb(0xFF0D161F);
        private static readonly uint Purple = DalvizoUi.Argb(0xFFBF4DFF);
        private static readonly uint White = DalvizoUi.Argb(0xFFFFFFFF);
        /// <summary>
        /// Used as given, without passing through DalvizoUi.Argb, for text and arrow shadows on the
        /// frameless line.
        /// </summary>
        private static readonly uint Shadow = 0xB0000000;

        public CharactersWindow(EvriTroHost host, Action<uint> select, Action<string, string> tell,
            Action followMeAll, Func<(bool Have, float Heading)> heading, Action<CharactersViewMode> setView,
            Action? useSelectionAll = null)
        {
            _host = host;
            _select = select;
            _tell = tell;
            _followMeAll = followMeAll;
            _heading = heading;
            _setView = setView;
            _useSelectionAll = useSelectionAll;
        }

        /// <summary>Draws the view in the requested mode. Full returns its height when it draws its own
        /// frame, otherwise 0; Minimal returns the height it wants.
        /// popped = the line is the pop-out window, which paints its own background first.</summary>
        public float Draw(CharactersView view, CharactersViewMode mode, bool frameless, bool popped = false)
        {
            // A 10 px body font gives scale 1 and a 13 px font gives 1.3, so Px(20) is 26; the
            // floor of 0.5 keeps tiny fonts from collapsing the layout.
            _uiScale = Math.Max(0.5f, DalvizoUi.Font(DalvizoUiFont.Body).FontSize / 10f);
            // In Full mode the frameless flag becomes ownFrame: the panel draws its own title and
            // returns the height it needs, which it does not do otherwise.
            if (mode == CharactersViewMode.Full)
                return DrawFull(view, frameless);
            if (popped) // the pop's own background, so what is behind it cannot read through
            {
                var po = ImGui.GetCursorScreenPos();
                ImGui.GetWindowDrawList().AddRectFilled(po, po + ImGui.GetContentRegionAvail(),
                    DalvizoUi.Background, 4f);
            }
            // The popped line already has an opaque background, so text shadows are drawn only for
            // a frameless line that is not popped.
            return DrawMinimal(view, frameless && !popped);
        }

        private float DrawFull(CharactersView view, bool ownFrame)
        {
            var origin = ImGui.GetCursorScreenPos();
            var avail = ImGui.GetContentRegionAvail();
            // The Px(24) term matches the top bar drawn by DrawTop: a Px(20) high button row plus
            // a Px(4) gap. Worked example at scale 1, own frame, three rows: 6 + 20 + 24 + 114 + 6
            // + 12 = 182.
            float titleH = ownFrame ? Px(20) : 0f;
            float rowsH = view.Rows.Length == 0 ? Px(30) : view.Rows.Length * RowH;
            var wantH = MathF.Ceiling(6f + titleH + Px(24) + rowsH + 6f + Px(12f));
            // With its own frame the panel is drawn at its full wanted height even when the region
            // is shorter, so rows are never squeezed into a scrolling child.
            if (ownFrame)
                avail.Y = Math.Max(avail.Y, wantH);
            // Too small to draw. With its own frame it still reports wantH, so the caller can grow
            // the window to fit.
            if (avail.X < 40f || avail.Y < 30f)
            {
                if (!ownFrame) return 0f;  // host parked the client child small: leave the behind panel be
                return wantH;
            }
            var dl = ImGui.GetWindowDrawList();
            dl.AddRectFilled(origin, origin + avail, DalvizoUi.Background, 4f);
            using (DalvizoUi.PushFont(DalvizoUiFont.Body))
            {
                // Spacing of 4 for the top bar. It is popped after the rows child, and DrawMenu
                // runs after that pop.
                ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(4f));
                if (ownFrame) DrawTitle(origin, avail.X, titleH);
                ImGui.SetCursorScreenPos(origin + new Vector2(6f, 6f + titleH));
                ImGui.Indent(6f);
                float inner = avail.X - 12f;
                DrawTop(view, inner, !ownFrame);
                // With its own frame the child is exactly the rows' height. Inside a host-sized
                // region it fills what is left down to the bottom margin, but never less than
                // Px(30).
                float rowsAreaH = ownFrame
                    ? rowsH
                    : Math.Max(Px(30), (origin.Y + avail.Y - 6f) - ImGui.GetCursorScreenPos().Y - Px(12f));
                ImGui.PushStyleColor(ImGuiCol.ChildBg, DalvizoUi.Field);
                // Zero spacing inside the child, so rows placed at start plus i times the row
                // height sit flush against each other.
                ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, Vector2.Zero);
                ImGui.BeginChild("##chars_rows", new Vector2(inner, rowsAreaH));
                DrawRows(view);
                ImGui.EndChild();
                ImGui.PopStyleVar();
                ImGui.PopStyleColor();
                ImGui.Unindent(6f);
                ImGui.PopStyleVar();
                DrawMenu(view);
            }
            // The border is drawn last, over the background and rows.
            dl.AddRect(origin, origin + avail, DalvizoUi.Border, 4f);
            if (!ownFrame) return 0f;  // captured off the content button; no frame to measure
            return wantH;
        }

        /// <summary>
        /// Converts a size in unscaled pixels to screen pixels with the scale read at the start of
        /// the current Draw.
        /// </summary>
        private float Px(float v) => v * _uiScale;
        /// <summary>The window's scale, from the last draw.</summary>
        private float _uiScale = 1f;
        /// <summary>
        /// Name of the character targeted by the right-click menu, copied in OpenMenu.
        /// </summary>
        private string _menuName = "";

        /// <summary>The frameless line: each row is an invisible button (hover, right-click menu,
        /// click-to-select) over text drawn straight to the window draw list.</summary>
        private float DrawMinimal(CharactersView view, bool frameless)
        {
            var origin = ImGui.GetCursorScreenPos();
            float availW = ImGui.GetContentRegionAvail().X;
            CharacterRow[] rows = view.Rows;
            // First guess at the height. It is raised below once the real row height for this font
            // is known.
            float wantH = CharactersLook.MinimalHeight(rows.Length, _uiScale);
            // Too narrow to lay out; the height is still reported so the caller can size the line.
            if (availW < 20f)
                return wantH;
            var dl = ImGui.GetWindowDrawList();
            using (DalvizoUi.PushFont(DalvizoUiFont.Body))
            {
                ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, Vector2.Zero);
                float lineH = ImGui.GetFontSize();
                // At scale 1 with a 13 px font, rowH is max(16, ceil(16)) = 16, so three rows want
                // 3 × 16 + 4 = 52; with no rows, Max(1, …) still reserves one line for the status
                // message.
                float rowH = MathF.Max(Px(16), MathF.Ceiling(lineH + 3f));
                wantH = MathF.Max(wantH, MathF.Ceiling(Math.Max(1, rows.Length) * rowH + 4f));
                var start = new Vector2(origin.X + 2f, origin.Y + 2f);
                // Checks the whole window and its children, and stays true while another item is
                // held, so the edit button stays bright while the pointer is anywhere over the
                // line.
                var popHover = ImGui.IsWindowHovered(ImGuiHoveredFlags.ChildWindows
                    | ImGuiHoveredFlags.AllowWhenBlockedByActiveItem);
                float naturalW;
                if (rows.Length == 0)
                {
                    DrawDot(dl, start + new Vector2(Px(12) * 0.5f, rowH * 0.5f), CharDot.Off);
                    var msg = view.Status;
                    // Leaves room for the dot slot and the edit button. When that room is negative
                    // the message is skipped, because ShadowClip returns on a non-positive width.
                    float msgW = Math.Min(ImGui.CalcTextSize(msg).X, availW - Px(12) - Px(30));
                    ShadowClip(dl, msg, start.X + Px(12), start.Y + (rowH - lineH) * 0.5f,
                        msgW, DalvizoUi.Faded(DalvizoUi.Text), frameless);
                    naturalW = Px(12) + Math.Max(0f, msgW);
                }
                else
                {
                    // Name and distance columns take the widest entry over all rows, so every line
                    // lines up. distW counts only rows that ShowsDistance accepts.
                    float nameW = 0f, distW = 0f;
                    foreach (CharacterRow r in rows)
                    {
                        nameW = MathF.Max(nameW, ImGui.CalcTextSize(r.Name).X);
                        if (ShowsDistance(r))
                            distW = MathF.Max(distW, ImGui.CalcTextSize(r.DistanceText).X);
                    }
                    nameW = MathF.Ceiling(nameW + Px(2));
                    float dotS = Px(20f);
                    // Room for the dot and gap (dotS) is taken off the available width before
                    // CharactersLook sizes the columns; naturalW is the line's drawn width and
                    // also sets each row's hit width.
                    var line = CharactersLook.Minimal(availW - 4f - dotS, nameW, distW, _uiScale);
                    naturalW = line.Width(_uiScale, distW);
                    var headingState = _heading();
                    bool haveHeading = headingState.Item1;
                    float heading = headingState.Item2;
                    int hovered = -1;
                    for (int ri = 0; ri < rows.Length; ri++)
                    {
                        CharacterRow r = rows[ri];
                        var rp = new Vector2(start.X, start.Y + ri * rowH);
                        ImGui.SetCursorScreenPos(rp);
                        ImGui.PushID(ri);
                        // Both buttons are enabled so a right click also reports pressed. The size
                        // is at least 1 because ImGui's InvisibleButton rejects a zero size.
                        bool pressed = ImGui.InvisibleButton("##mrow", new Vector2(Math.Max(1f, naturalW), rowH),
                            ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight);
                        bool hot = ImGui.IsItemHovered();
                        // A press is treated as a right click when the right button was released
                        // this frame; any other press is a left click.
                        bool rightClicked = pressed && ImGui.IsMouseReleased(ImGuiMouseButton.Right);
                        ImGui.PopID();
                        if (hot) hovered = ri;
                        if (pressed && !rightClicked && r.InView && r.Id != 0 && !r.IsSelf)
                            _select(r.Id);
                        // Right-click (released) opens the command menu.
                        if (rightClicked)
                            OpenMenu(r);
                        DrawMinimalRow(dl, r, rp, line, naturalW, rowH, lineH, hot,
                            r.Id != 0 && r.Id == view.SelectedId, heading, haveHeading, distW, frameless);
                    }
                    // The item tooltip: the row's own words.
                    if (hovered >= 0 && rows[hovered].Tooltip.Length > 0 && !ImGui.IsPopupOpen("##chars_menu", ImGuiPopupFlags.AnyPopupId))
                    {
                        ImGui.BeginTooltip();
                        ImGui.TextUnformatted(rows[hovered].Tooltip);
                        ImGui.EndTooltip();
                    }
                }
                {
                    float sz = rowH - 2f;
                    var pos = new Vector2(Math.Min(start.X + naturalW + Px(4), origin.X + availW - sz - 2f),
                        start.Y + 1f);
                    if (DalvizoUi.IconButton("##chars_full", "\uE3B4", pos, new Vector2(sz),
                            popHover ? DalvizoUi.Text : DalvizoUi.Faded(DalvizoUi.Text),
                            DalvizoUi.WithAlpha(DalvizoUi.Background, popHover ? 0xE0u : 0x70u),
                            true, 0, DalvizoUiFont.Small))
                        _setView(CharactersViewMode.Full);
                    SafeImGui.SetItemTooltip("Edit: the full window with every column, to move or resize it (/rn view full)");
                    // The rows were positioned by moving the cursor, so this Dummy claims the
                    // whole line's area at the origin, letting the window measure its size from
                    // it.
                    ImGui.SetCursorScreenPos(origin);
                    ImGui.Dummy(new Vector2(Math.Max(1f, availW), Math.Max(1f, wantH - 1f)));
                    // Pops the zero item spacing pushed at the start of this method.
                    ImGui.PopStyleVar();
                    DrawMenu(view);
                }
            }
            return wantH;
        }

        /// <summary>
        /// A row gets a distance column only for another character who is logged in and has
        /// distance text.
        /// </summary>
        private static bool ShowsDistance(CharacterRow r)
            => !r.IsSelf && !r.LoggedOut && r.DistanceText.Length > 0;

        /// <summary>Minimal: the state dot, the shadowed name, the three bars, then (for a row
        /// that can be measured) the compass arrow and the distance. No clip rect: the window clips
        /// itself.</summary>
        private void DrawMinimalRow(ImDrawListPtr dl, CharacterRow r, Vector2 p, MinimalLine line, float lineW,
            float rowH, float fontH, bool hot, bool isSel, float heading, bool haveHeading, float distW, bool frameless)
        {
            // Hover fill and selection outline both cover the full line width passed in, not just
            // the drawn text.
            if (hot)
                dl.AddRectFilled(p, p + new Vector2(lineW, rowH), DalvizoUi.WithAlpha(DalvizoUi.Background, 0xB0u), 2f);
            if (isSel)
                dl.AddRect(p, p + new Vector2(lineW, rowH), DalvizoUi.Accent, 2f);
            // Own and logged-out rows are drawn at 60 % alpha; Fade turns an alpha of 255 into
            // 153.
            float dim = r.IsSelf || r.LoggedOut ? 0.6f : 1f;
            float cx = p.X;
            float cy = p.Y + (rowH - fontH) * 0.5f;
            // 1) the state dot, centered on the dot-and-gap slot.
            DrawDot(dl, new Vector2(cx + Px(12) * 0.5f, p.Y + rowH * 0.5f), CharactersLook.Dot(r));
            cx += Px(12);
            ShadowClip(dl, r.Name, cx, cy, line.NameWidth, Fade(NameColor(r), dim), frameless);
            cx += line.NameWidth;
            // 2) the bars, on or off for the whole view.
            if (line.Bars)
            {
                cx += Px(6);                                       // gap after the name, then the bars begin
                float bh = Math.Max(2f, Px(4));
                // Rounded so the thin bar starts on a whole pixel.
                float by = MathF.Round(p.Y + (rowH - bh) * 0.5f);
                float barGap = Px(2);
                if (r.HasVitals)
                {
                    ThinBar(dl, cx, by, line.BarWidth, bh, r.Hp.Fraction, Fade(HpCol, dim));
                    ThinBar(dl, cx + line.BarWidth + barGap, by, line.BarWidth, bh, r.St.Fraction, Fade(StCol, dim));
                    ThinBar(dl, cx + 2f * (line.BarWidth + barGap), by, line.BarWidth, bh, r.Mp.Fraction, Fade(MpCol, dim));
                }
                cx += 3 * line.BarWidth + 2 * barGap;
            }
            // 3) the compass arrow + distance, only when measurable.
            if (line.Distance && ShowsDistance(r))
            {
                cx += Px(6);                                       // bars end, then the distance column
                var c = new Vector2(cx + Px(14) * 0.5f, p.Y + rowH * 0.5f);
                uint col = Fade(r.Measured ? DalvizoUi.Text : DalvizoUi.Faded(DalvizoUi.Mute), dim);
                // An arrow needs a measured row, a known heading and a bearing that is not NaN. A
                // measured row missing either of the last two gets a small dot, and an unmeasured
                // row gets no marker.
                if (r.Measured && haveHeading && !float.IsNaN(r.Bearing))
                {
                    if (frameless)                                 // a sliver of shadow, only without a frame
                        DrawArrow(dl, c + new Vector2(1f, 1f), r.Bearing - heading, Shadow, _uiScale * 0.8f);
                    DrawArrow(dl, c, r.Bearing - heading, Fade(StateColor(r), dim), _uiScale * 0.8f);
                }
                else if (r.Measured)
                {
                    dl.AddCircleFilled(c, Px(2), col);
                }
                cx += Px(14);
                // Width distW + 1 is the widest distance of all rows, so every distance starts in
                // the same column.
                ShadowClip(dl, r.DistanceText, cx, cy, distW + 1f, col, frameless);
            }
        }

        /// <summary>
        /// Name colour follows health: red for critical or dead, highlight for low, faded for a
        /// logged-out row whose health is unknown, and plain text for the player's own row and all
        /// other cases.
        /// </summary>
        private static uint NameColor(CharacterRow r)
        {
            if (r.IsSelf) return DalvizoUi.Text;
            switch (CharactersLook.Hp(r))
            {
                case HpWarn.Critical:
                case HpWarn.Dead:
                    return DalvizoUi.Red;
                case HpWarn.Low:
                    return DalvizoUi.Highlight;
                case HpWarn.Unknown when r.LoggedOut:
                    return DalvizoUi.Faded(DalvizoUi.Mute);
                default:
                    return DalvizoUi.Text;
            }
        }

        /// <summary>The state dot: a small circle centered on c, ringed or filled by state.</summary>
        private void DrawDot(ImDrawListPtr dl, Vector2 c, CharDot dot)
        {
            // Off and Stale draw rings (Stale's is thicker); every other state draws a filled dot
            // of radius Px(3).
            float r = Px(3);
            switch (dot)
            {
                case CharDot.Off:
                    dl.AddCircle(c, r, DalvizoUi.Faded(DalvizoUi.Mute), 12, Px(1.2f));
                    return;
                case CharDot.Stale:
                    dl.AddCircle(c, r, DalvizoUi.Highlight, 12, Px(1.6f));
                    return;
                case CharDot.Self:
                    dl.AddCircleFilled(c, r, DalvizoUi.Mute, 12);
                    return;
                case CharDot.Dead:
                    dl.AddCircleFilled(c, r, DalvizoUi.Red, 12);
                    return;
                case CharDot.Portal:
                    dl.AddCircleFilled(c, r, Purple, 12);
                    return;
                case CharDot.Fighting:
                    dl.AddCircleFilled(c, r, DalvizoUi.Highlight, 12);
                    return;
                case CharDot.Botting:
                    dl.AddCircleFilled(c, r, DalvizoUi.Green, 12);
                    return;
                default:
                    dl.AddCircleFilled(c, r, DalvizoUi.Faded(DalvizoUi.Mute), 12);
                    return;
            }
        }

        /// <summary>A thin bar with its fill clamped to 0..1; nothing is filled when the fraction is
        /// zero or not finite.
        /// </summary>
        private static void ThinBar(ImDrawListPtr dl, float x, float y, float w, float h, float fraction, uint color)
        {
            // Bars one pixel wide or less are skipped.
            if (w <= 1f) return;
            // A NaN or infinite fraction counts as empty; 1.4 becomes 1 and -0.2 becomes 0.
            fraction = float.IsFinite(fraction) ? Math.Clamp(fraction, 0f, 1f) : 0f;
            dl.AddRectFilled(new Vector2(x, y), new Vector2(x + w, y + h), DalvizoUi.WithAlpha(BarBg, 0xD0u), 1f);
            if (fraction > 0f)
                dl.AddRectFilled(new Vector2(x, y), new Vector2(x + w * fraction, y + h), color, 1f);
        }

        /// <summary>Text with an optional shadow under it, clipped to its column.</summary>
        private static void ShadowClip(ImDrawListPtr dl, string text, float x, float y, float width, uint color, bool shadow)
        {
            // Empty text or a non-positive width draws nothing, which callers rely on for columns
            // that have no room.
            if (text.Length == 0 || width <= 0f) return;
            // The extra pixel on the right leaves room for the shadow, which is drawn one pixel
            // right of the text; the tall bottom edge means only width is limited.
            dl.PushClipRect(new Vector2(x, y - 2f), new Vector2(x + width + 1f, y + 40f), true);
            if (shadow)
                dl.AddText(new Vector2(x + 1f, y + 1f), Shadow, text);
            dl.AddText(new Vector2(x, y), color, text);
            dl.PopClipRect();
        }

        private void DrawTop(CharactersView view, float w, bool minimalButton)
        {
            var p = ImGui.GetCursorScreenPos();
            float sz = Px(20);
            float btn = Px(22);
            // Three buttons when the minimal-view button is shown (the panel inside a host
            // region), two when the panel draws its own frame.
            int nbtn = minimalButton ? 3 : 2;
            float fontH = ImGui.GetFontSize();
            var dl = ImGui.GetWindowDrawList();
            // Status line, clipped left of the buttons.
            float statusW = Math.Max(10f, w - nbtn * btn - Px(4) * nbtn);
            dl.PushClipRect(p, p + new Vector2(statusW, sz), true);
            dl.AddText(new Vector2(p.X, p.Y + (sz - fontH) * 0.5f), DalvizoUi.Mute, view.Status);
            dl.PopClipRect();
            // Buttons are packed against the right edge in order left to right: minimal view (if
            // shown), follow all, help.
            float bx = p.X + w - nbtn * btn - Px(4) * (nbtn - 1);
            if (minimalButton)
            {
                if (DalvizoUi.IconButton("##chars_minimal", "\uE532",
                        new Vector2(bx, p.Y), new Vector2(btn, sz), DalvizoUi.Text, DalvizoUi.ButtonFill, true, 0,
                        DalvizoUiFont.Small))
                    _setView(CharactersViewMode.Minimal);
                SafeImGui.SetItemTooltip("Minimal: one line per character (/rn view minimal)");
                bx += btn + Px(4);
            }
            // Everyone-follow-me: one window button (/rn followme), enabled once we know our own name.
            bool hasSelf = view.MyName.Length > 0;
            if (DalvizoUi.IconButton("##chars_followall", "\uEA88",
                    new Vector2(bx, p.Y), new Vector2(btn, sz),
                    DalvizoUi.Text, DalvizoUi.ButtonFill, hasSelf, 0, DalvizoUiFont.Small))
                _followMeAll();
            SafeImGui.SetItemTooltip("Everyone follow me (/rn followme): every other client runs /ra follow <you>.");
            // The help button's click result is ignored; only hovering it does anything, by
            // showing HelpText wrapped at 30 font heights.
            DalvizoUi.IconButton("##chars_help", "\uE2CE",
                new Vector2(bx + btn + Px(4), p.Y), new Vector2(btn, sz),
                DalvizoUi.Mute, DalvizoUi.ButtonFill, true, 0, DalvizoUiFont.Small);
            if (ImGui.IsItemHovered())
            {
                ImGui.BeginTooltip();
                ImGui.PushTextWrapPos(ImGui.GetFontSize() * 30f);
                ImGui.TextUnformatted(HelpText);
                ImGui.PopTextWrapPos();
                ImGui.EndTooltip();
            }
            ImGui.SetCursorScreenPos(new Vector2(p.X, p.Y + sz + Px(4)));
            // The zero-size Dummy submits an item at the moved cursor, so the rows child starts
            // below the bar and the window's content includes the bar.
            ImGui.Dummy(Vector2.Zero);
        }

        /// <summary>
        /// Two lines per row: the Subtitle line and the Px(13) bar line, with padding.
        /// </summary>
        private float RowH => Px(38f);             // one row: name+state+distance, then the bars

        private void DrawRows(CharactersView view)
        {
            CharacterRow[] rows = view.Rows;
            float w = ImGui.GetContentRegionAvail().X;
            var dl = ImGui.GetWindowDrawList();
            if (rows.Length == 0)
            {
                var pp = ImGui.GetCursorScreenPos() + new Vector2(Px(6), Px(6));
                dl.AddText(pp, DalvizoUi.Faded(DalvizoUi.Mute), "Not in the world.");
                return;
            }
            var headingState = _heading();
            // With no known heading the value is 0, but haveHeading still stops DrawRow from
            // drawing a rotated arrow.
            float heading = headingState.Item1 ? headingState.Item2 : 0f;
            bool haveHeading = headingState.Item1;
            float rowH = RowH;
            var start = ImGui.GetCursorScreenPos();
            int hovered = -1;
            for (int i = 0; i < rows.Length; i++)
            {
                CharacterRow r = rows[i];
                var p = new Vector2(start.X, start.Y + i * rowH);
                ImGui.SetCursorScreenPos(p);
                ImGui.PushID(i);
                bool pressed = ImGui.InvisibleButton("##row", new Vector2(w, rowH),
                    ImGuiButtonFlags.MouseButtonLeft | ImGuiButtonFlags.MouseButtonRight);
                bool hot = ImGui.IsItemHovered();
                bool rightClicked = pressed && ImGui.IsMouseReleased(ImGuiMouseButton.Right);
                ImGui.PopID();
                if (hot) hovered = i;
                // Same click rule as the compact line: select only on a left press, for an in-view
                // row with a nonzero Id that is not the player.
                if (pressed && !rightClicked && r.InView && r.Id != 0 && !r.IsSelf)
                    _select(r.Id);
                // Right-click (released) opens the command menu for this character.
                if (rightClicked)
                    OpenMenu(r);
                DrawRow(dl, r, p, w, rowH, i, hot, r.Id != 0 && r.Id == view.SelectedId, heading, haveHeading);
            }
            // Claims the full rows height inside the child so its scroll range matches the rows
            // drawn by moving the cursor.
            ImGui.SetCursorScreenPos(start);
            ImGui.Dummy(new Vector2(w, rows.Length * rowH));
            // The item tooltip: the row's vitals in words and its last position.
            if (hovered >= 0 && rows[hovered].Tooltip.Length > 0 && !ImGui.IsPopupOpen("##chars_menu", ImGuiPopupFlags.AnyPopupId))
            {
                ImGui.BeginTooltip();
                ImGui.TextUnformatted(rows[hovered].Tooltip);
                ImGui.EndTooltip();
            }
        }

        private void DrawRow(ImDrawListPtr dl, CharacterRow r, Vector2 p, float bw, float rowH, int index,
            bool hot, bool isSel, float heading, bool haveHeading)
        {
            // Fill priority: selected, then hovered, then every odd row gets the alternate shade;
            // even rows with neither get no fill.
            uint fill = isSel ? DalvizoUi.Selected
                      : hot ? DalvizoUi.Lighten(DalvizoUi.Field)
                      : (index & 1) == 1 ? DalvizoUi.RowAlt : 0u;
            if (fill != 0)
                dl.AddRectFilled(p, p + new Vector2(bw, rowH), fill);
            if (isSel)
                dl.AddRect(p, p + new Vector2(bw, rowH), DalvizoUi.Accent);

            // Own and logged-out rows are dimmer here (55 %) than in the compact line (60 %).
            float dim = r.IsSelf || r.LoggedOut ? 0.55f : 1f;
            ImFontPtr big = DalvizoUi.Font(DalvizoUiFont.Subtitle);
            ImFontPtr small = DalvizoUi.Font(DalvizoUiFont.Body);

            float colW = Px(20f);
            float pad = Px(4f);
            float top = p.Y + Px(3f);
            float left = p.X + colW;
            float right = p.X + bw - pad;

            // Arrow toward the other character, relative to our own heading.
            var c = new Vector2(p.X + colW * 0.5f, top + big.FontSize * 0.5f + Px(1f));
            uint arrowColor = Fade(StateColor(r), dim);
            // The player's own row and any measured row without a usable heading or bearing get a
            // filled dot; an unmeasured row gets an empty ring.
            if (!r.IsSelf && r.Measured && haveHeading && !float.IsNaN(r.Bearing))
                DrawArrow(dl, c, r.Bearing - heading, arrowColor, _uiScale);
            else if (r.IsSelf || r.Measured)
                dl.AddCircleFilled(c, Px(2.5f), arrowColor);
            else
                dl.AddCircle(c, Px(3.5f), DalvizoUi.Faded(DalvizoUi.Mute), 12, Px(1.2f));

            // Distance + compass, right.
            string dist = r.IsSelf ? "" :
                r.Measured ? r.DistanceText + (r.Compass.Length > 0 ? " " + r.Compass : "") :
                r.DistanceText;
            float distW = dist.Length > 0 ? ImGui.CalcTextSize(dist).X : 0f;
            if (dist.Length > 0)
                dl.AddText(new Vector2(right - distW, top + (big.FontSize - ImGui.GetFontSize()) * 0.5f),
                    Fade(r.Measured ? DalvizoUi.Text : DalvizoUi.Faded(DalvizoUi.Mute), dim), dist);

            // The name and state text must end Px(8) before the distance, or at the distance's
            // right edge when there is none.
            float rightEdge = right - distW - (distW > 0 ? Px(8f) : 0f);
            float value = left;

            // Name, Subtitle, at most a little over half the space between the name and the distance.
            float nameW = Math.Min(CalcW(big, r.Name), Math.Max(Px(40f), (rightEdge - value) * 0.55f));
            Clip(dl, big, r.Name, value, top, nameW,
                Fade(r.IsSelf ? DalvizoUi.Mute : DalvizoUi.Text, dim));
            value += nameW + Px(6f);

            // A character on another server shows its server in brackets, in the highlight colour.
            if (r.OtherWorld.Length > 0)
            {
                string sv = "[" + r.OtherWorld + "]";
                float svw = Math.Min(CalcW(small, sv), Math.Max(0f, rightEdge - value));
                Clip(dl, small, sv, value, top + Px(1f), svw, Fade(DalvizoUi.Highlight, dim));
                value += svw + Px(6f);
            }
            // State and stale text are added only while space remains before rightEdge, each
            // clipped to what is left.
            if (r.StateText.Length > 0 && value < rightEdge)
            {
                float stw = Math.Min(CalcW(small, r.StateText), rightEdge - value);
                Clip(dl, small, r.StateText, value, top + Px(1f), stw, Fade(StateColor(r), dim));
                value += stw + Px(6f);
            }
            if (r.Stale && value < rightEdge)
                Clip(dl, small, "\uE4E0 " + r.StaleText, value, top + Px(1f), rightEdge - value, DalvizoUi.Highlight);

            // Info row: the three vitals and the location.
            float y2 = top + big.FontSize + Px(4f);
            float barH = Px(13f);
            // The location gets at most 32 % of the row width, but never less than Px(70) when it
            // is shown.
            float locW = r.Location.Length > 0 ? Math.Min(CalcW(small, r.Location), Math.Max(Px(70f), bw * 0.32f)) : 0f;
            float barLeft = left;
            float barRight = right - (locW > 0 ? locW + Px(8f) : 0f);
            // If fewer than Px(150) would remain for the bars, the location is dropped and the
            // bars take the full width.
            if (barRight - barLeft < Px(150f))
            {
                barRight = right;
                locW = 0f;
            }
            if (r.HasVitals)
            {
                float segGap = Px(3f);
                // With a 300 px span and Px(3) = 3 gaps, each of the three segments is (300 − 6) /
                // 3 = 98 px.
                float segW = (barRight - barLeft - 2f * segGap) / 3f;
                Bar(dl, barLeft, y2, segW, barH, r.Hp, HpCol, small, dim);
                Bar(dl, barLeft + segW + segGap, y2, segW, barH, r.St, StCol, small, dim);
                Bar(dl, barLeft + 2f * (segW + segGap), y2, segW, barH, r.Mp, MpCol, small, dim);
            }
            else if (!r.LoggedOut)
                Clip(dl, small, "no vitals yet", barLeft, y2, barRight - barLeft, DalvizoUi.Faded(DalvizoUi.Mute));
            if (locW > 0f)
                Clip(dl, small, r.Location, right - locW, y2 + (barH - small.FontSize) * 0.5f, locW, Fade(DalvizoUi.Mute, dim));
        }

        private void Bar(ImDrawListPtr dl, float x, float y, float w, float h, CharVital v, uint color, ImFontPtr font, float dim)
        {
            // Segments two pixels wide or less are skipped.
            if (w <= 2f) return;
            var tl = new Vector2(x, y);
            var br = new Vector2(x + w, y + h);
            float rounding = Px(3f);
            dl.AddRectFilled(tl, br, BarBg, rounding);
            if (v.Fraction > 0)
                dl.AddRectFilled(tl, new Vector2(x + w * v.Fraction, br.Y), Fade(color, dim), rounding);
            float tw = CalcW(font, v.Text);
            // Text is centred in the bar, but starts at least Px(3) from its left edge when wider
            // than the bar, and is clipped to the bar's rectangle.
            float tx = x + Math.Max(Px(3f), (w - tw) * 0.5f);
            dl.PushClipRect(tl, br, true);
            dl.AddText(font, font.FontSize, new Vector2(tx, y + (h - font.FontSize) * 0.5f), Fade(White, dim), v.Text);
            dl.PopClipRect();
        }

        /// <summary>
        /// State colour is shared by the arrow, the compact shadowed arrow and the state text. The
        /// player's own row is always muted, whatever its state.
        /// </summary>
        private static uint StateColor(CharacterRow r)
        {
            if (r.IsSelf) return DalvizoUi.Mute;
            switch (r.StateKind)
            {
                case CharStateKind.Dead: return DalvizoUi.Red;
                case CharStateKind.Fighting: return DalvizoUi.Highlight;
                case CharStateKind.Botting: return DalvizoUi.Green;
                case CharStateKind.Portal: return Purple;
                case CharStateKind.CombatMode: return DalvizoUi.Accent;
                case CharStateKind.NoStatus:
                case CharStateKind.LoggedOut:
                    return DalvizoUi.Faded(DalvizoUi.Mute);
                default: return DalvizoUi.Mute;
            }
        }

        private static float CalcW(ImFontPtr font, string text)
        {
            if (text.Length == 0) return 0f;
            // A wrap width of 0 turns wrapping off, so the result is the single-line width at the
            // font's own size.
            return font.CalcTextSizeA(font.FontSize, float.MaxValue, 0f, text).X;
        }

        private static void Clip(ImDrawListPtr dl, ImFontPtr font, string text, float x, float y, float width, uint color)
        {
            if (text.Length == 0 || width <= 0f) return;
            // Clips only to the given width; the height allows a little room above and below the
            // glyphs.
            dl.PushClipRect(new Vector2(x, y - 2f), new Vector2(x + width, y + font.FontSize + 4f), true);
            dl.AddText(font, font.FontSize, new Vector2(x, y), color, text);
            dl.PopClipRect();
        }

        /// <summary>
        /// Scales only the top alpha byte and keeps the colour bits, so k = 0.55 turns alpha 255
        /// into 140; k of 1 or more returns the colour unchanged.
        /// </summary>
        private static uint Fade(uint abgr, float k)
        {
            if (k >= 1f) return abgr;
            uint a = (uint)Math.Clamp((int)((abgr >> 24 & 0xFF) * k), 0, 255);
            return (abgr & 0x00FFFFFFu) | (a << 24);
        }

        /// <summary>An arrow centered on c, rotated by degrees, pointing where the other character is.</summary>
        private static void DrawArrow(ImDrawListPtr dl, Vector2 c, float degrees, uint color, float k)
        {
            // At 0 degrees the tip points up the screen. Because screen y grows downward, 90
            // degrees turns the tip to the right, so bearing minus heading reads as clockwise from
            // straight ahead.
            float r = degrees * (MathF.PI / 180f);
            float sin = MathF.Sin(r), cos = MathF.Cos(r);
            // Tip, left corner, inner notch and right corner; the two triangles share tip and
            // notch to form an arrowhead with a notched base, scaled by k.
            var t = Rot(c, 0f, -6.5f * k, sin, cos);
            var l = Rot(c, -4.5f * k, 5f * k, sin, cos);
            var n = Rot(c, 0f, 2.5f * k, sin, cos);
            var r2 = Rot(c, 4.5f * k, 5f * k, sin, cos);
            dl.AddTriangleFilled(t, l, n, color);
            dl.AddTriangleFilled(t, n, r2, color);
        }

        /// <summary>
        /// Rotates the offset (x, y) by the given sine and cosine and adds it to c.
        /// </summary>
        private static Vector2 Rot(Vector2 c, float x, float y, float s, float co)
            => new Vector2(c.X + x * co - y * s, c.Y + x * s + y * co);

        /// <summary>
        /// Copies the targeted row's values into fields, so the menu keeps its target after the row
        /// loop ends, and sets _openMenu for the DrawMenu call later in the frame.
        /// </summary>
        private void OpenMenu(CharacterRow r)
        {
            _menuName = r.Name;
            _menuId = r.Id;
            _menuInView = r.InView;
            _menuOtherWorld = r.OtherWorld.Length > 0;
            _menuSelf = r.IsSelf;
            _menuLoggedOut = r.LoggedOut;
            _openMenu = true;
        }

        private uint _menuId;
        private bool _menuInView;
        private bool _menuOtherWorld;
        private bool _menuSelf;
        private bool _menuLoggedOut;
        private bool _openMenu;
    }
}
