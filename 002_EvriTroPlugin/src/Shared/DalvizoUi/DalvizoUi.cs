using System.Numerics;
using ImGuiNET;

namespace EvriTro.Plugin.Shared.DalvizoUi;

/// <summary>The text styles the windows use; all come from the host's ImGui font.</summary>
internal enum DalvizoUiFont { Body, Small, Subtitle, Label }

/// <summary>
/// The shared look: the palette read from the live ImGui theme (ImGui's ABGR colours), colour
/// helpers, fonts and the icon button.
/// </summary>
internal static class DalvizoUi
{
    public const string IconEye = "\uE8F4";

    public static uint Background => ImGui.GetColorU32(ImGuiCol.WindowBg);
    public static uint Border => ImGui.GetColorU32(ImGuiCol.Border);
    public static uint Field => ImGui.GetColorU32(ImGuiCol.FrameBg);
    public static uint Text => ImGui.GetColorU32(ImGuiCol.Text);
    public static uint Mute => ImGui.GetColorU32(ImGuiCol.TextDisabled);
    public static uint Accent => ImGui.GetColorU32(ImGuiCol.CheckMark);
    public static uint Highlight => ImGui.GetColorU32(ImGuiCol.HeaderHovered);
    public static uint Selected => ImGui.GetColorU32(ImGuiCol.Header);
    public static uint RowAlt => ImGui.GetColorU32(ImGuiCol.TableRowBgAlt);
    public static uint ButtonFill => ImGui.GetColorU32(ImGuiCol.Button);
    public static uint Red => Argb(0xFFE05A4Fu);
    public static uint Green => Argb(0xFF5FC46Au);

    /// <summary>0xAARRGGBB to ImGui's 0xAABBGGRR.</summary>
    public static uint Argb(uint argb)
        => (argb & 0xFF00FF00u) | ((argb >> 16) & 0xFFu) | ((argb & 0xFFu) << 16);

    /// <summary>The colour with its alpha replaced (0..255).</summary>
    public static uint WithAlpha(uint color, uint alpha) => (color & 0x00FFFFFFu) | (Math.Min(alpha, 255u) << 24);

    /// <summary>Half as opaque.</summary>
    public static uint Faded(uint color) => WithAlpha(color, (color >> 24) / 2);

    /// <summary>A quarter of the way to white.</summary>
    public static uint Lighten(uint color)
    {
        uint c = color & 0xFF000000u;
        for (int shift = 0; shift < 24; shift += 8)
        {
            uint ch = (color >> shift) & 0xFFu;
            c |= (ch + (255 - ch) / 4) << shift;
        }
        return c;
    }

    public static ImFontPtr Font(DalvizoUiFont font) => ImGui.GetFont();

    /// <summary>Pushes the font; disposing pops it.</summary>
    public static IDisposable PushFont(DalvizoUiFont font)
    {
        ImGui.PushFont(Font(font));
        return new Pop();
    }

    private sealed class Pop : IDisposable
    {
        public void Dispose() => ImGui.PopFont();
    }

    /// <summary>A glyph on a filled square at a screen place, as an ImGui item (so tooltips and
    /// hover follow it); true when clicked.</summary>
    public static bool IconButton(string id, string glyph, Vector2 screenPos, Vector2 size, uint glyphColor,
        uint fillColor, bool enabled, int flags, DalvizoUiFont font)
    {
        ImGui.SetCursorScreenPos(screenPos);
        bool pressed = ImGui.InvisibleButton(id, Vector2.Max(size, Vector2.One)) && enabled;
        var dl = ImGui.GetWindowDrawList();
        dl.AddRectFilled(screenPos, screenPos + size, ImGui.IsItemHovered() && enabled ? Lighten(fillColor) : fillColor, 3f);
        var f = Font(font);
        var text = f.CalcTextSizeA(f.FontSize, float.MaxValue, 0f, glyph);
        dl.AddText(f, f.FontSize, screenPos + (size - text) * 0.5f, enabled ? glyphColor : Faded(glyphColor), glyph);
        return pressed;
    }
}
