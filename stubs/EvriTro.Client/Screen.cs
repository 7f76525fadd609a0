// Part of the example client (a stand-in for the game client): its ImGui screen.
using System.Numerics;
using System.Text;
using ImGuiNET;

namespace EvriTro.Client;

/// <summary>
/// The client's ImGui, headless: frames are built and rendered to draw data, never to pixels. The
/// text of a frame is read back from its draw data, glyph quads by their place in the font atlas.
/// </summary>
public sealed unsafe class Screen
{
    private readonly Dictionary<(float U, float V), char> _glyphs = new();
    private readonly float _space;

    /// <summary>Each window's drawn rows after the last frame: the text and where it stands.</summary>
    public List<(string Window, List<(string Text, Vector2 At, float Width)> Rows)> Drawn { get; } = new();

    public Screen()
    {
        ImGui.SetCurrentContext(ImGui.CreateContext());
        var io = ImGui.GetIO();
        io.NativePtr->IniFilename = null;
        io.DisplaySize = new Vector2(1280, 720);
        io.Fonts.AddFontDefault();
        io.Fonts.GetTexDataAsRGBA32(out byte* _, out int _, out int _);
        io.Fonts.SetTexID(1);
        var font = io.Fonts.Fonts[0];
        for (char c = (char)33; c < 0x2400; c++)
        {
            var g = (byte*)font.FindGlyphNoFallback(c).NativePtr;
            // Native glyph: bits, AdvanceX, X0, Y0, X1, Y1, U0, V0, U1, V1.
            if (g != null) _glyphs.TryAdd((((float*)g)[6], ((float*)g)[7]), c);
        }
        _space = font.FindGlyph(' ').AdvanceX;
    }

    /// <summary>One frame: the mouse as given, the windows drawn, the text read back.</summary>
    public void Frame(Action draw, Vector2 mouse, int downButton = -1, string typed = "", bool enter = false)
    {
        var io = ImGui.GetIO();
        io.DeltaTime = 1f / 60f;
        io.MousePos = mouse;
        for (int b = 0; b < 3; b++) io.MouseDown[b] = b == downButton;
        foreach (char c in typed) io.AddInputCharacter(c);
        io.AddKeyEvent(ImGuiKey.Enter, enter);
        ImGui.NewFrame();
        draw();
        ImGui.Render();
        Read(ImGui.GetDrawData());
    }

    private void Read(ImDrawDataPtr data)
    {
        Drawn.Clear();
        for (int l = 0; l < data.CmdListsCount; l++)
        {
            var list = data.CmdListsRange[l];
            var quads = new List<(char C, Vector2 At, float W)>();
            var v = (ImDrawVert*)list.VtxBuffer.Data;
            for (int i = 0; i + 2 < list.VtxBuffer.Size; i++)
                if (_glyphs.TryGetValue((v[i].uv.X, v[i].uv.Y), out char c) && v[i + 2].uv != v[i].uv)
                {
                    // A text's shadow is the same glyph a pixel away: read once.
                    var at = v[i].pos;
                    if (!quads.Any(q => q.C == c && Math.Abs(q.At.X - at.X) <= 1.5f && Math.Abs(q.At.Y - at.Y) <= 1.5f))
                        quads.Add((c, at, v[i + 2].pos.X - at.X));
                    i += 3;
                }
            var rows = new List<(string, Vector2, float)>();
            // Glyphs of one row sit within a fraction of the font's height of its top glyph.
            float tolerance = ImGui.GetFontSize() * 0.6f;
            var sorted = quads.OrderBy(q => q.At.Y).ToList();
            for (int start = 0; start < sorted.Count;)
            {
                int end = start;
                while (end < sorted.Count && sorted[end].At.Y - sorted[start].At.Y < tolerance) end++;
                var line = sorted.GetRange(start, end - start).OrderBy(q => q.At.X).ToList();
                start = end;
                var text = new StringBuilder();
                for (int k = 0; k < line.Count; k++)
                {
                    if (k > 0 && line[k].At.X - (line[k - 1].At.X + line[k - 1].W) > _space * 0.6f) text.Append(' ');
                    text.Append(line[k].C);
                }
                rows.Add((text.ToString(), line[0].At, line[^1].At.X + line[^1].W - line[0].At.X));
            }
            if (rows.Count > 0) Drawn.Add((list._OwnerName.ToString() ?? "", rows));
        }
    }

    /// <summary>The middle of the drawn text, or null when no row holds it.</summary>
    public Vector2? Find(string text)
    {
        foreach (var (_, rows) in Drawn)
            foreach (var (row, at, width) in rows)
            {
                int i = row.IndexOf(text, StringComparison.Ordinal);
                if (i < 0) continue;
                float perChar = width / Math.Max(1, row.Length);
                return new Vector2(at.X + perChar * (i + text.Length / 2f), at.Y + 6);
            }
        return null;
    }
}
