using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.Shared;

namespace EvriTro.Plugin.LordeMex.ShortcutBar;

/// <summary>The panel buttons' drawing, as other windows borrow it.</summary>
internal static class PanelButtonsWindow
{
    /// <summary>An icon glyph centred in a box, in the label font at the given size.</summary>
    public static void DrawIcon(ImDrawListPtr dl, string glyph, Vector2 pos, Vector2 size, float fontSize, uint color)
    {
        var font = DalvizoUi.Font(DalvizoUiFont.Label);
        var text = font.CalcTextSizeA(fontSize, float.MaxValue, 0f, glyph);
        dl.AddText(font, fontSize, pos + (size - text) * 0.5f, color, glyph);
    }
}
