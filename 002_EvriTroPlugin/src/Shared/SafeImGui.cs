using System.Numerics;
using System.Text;
using ImGuiNET;

namespace EvriTro.Plugin.Shared;

/// <summary>ImGui calls that the ImGui.NET version in use lacks, written over the ones it has.</summary>
internal static class SafeImGui
{
    /// <summary>A tooltip for the last item while it is hovered.</summary>
    public static void SetItemTooltip(string text)
    {
        if (!string.IsNullOrEmpty(text) && ImGui.IsItemHovered())
            ImGui.SetTooltip(text);
    }

    /// <summary>The size of the text in this font at that size (ImFont::CalcTextSizeA).</summary>
    public static unsafe Vector2 CalcTextSizeA(this ImFontPtr font, float size, float maxWidth, float wrapWidth, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Vector2 result;
        fixed (byte* p = bytes)
            ImGuiNative.ImFont_CalcTextSizeA(&result, font.NativePtr, size, maxWidth, wrapWidth, p, p + bytes.Length, null);
        return result;
    }
}
