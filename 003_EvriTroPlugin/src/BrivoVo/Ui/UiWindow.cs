using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.Shared;

namespace EvriTro.Plugin.BrivoVo.Ui;

internal static class UiColors
{
    public static readonly uint Amber = 0xFF40BFFFu;   // ImGui ABGR
    public static readonly uint Grey = 0xFFA0A0A0u;
}

/// <summary>
/// The plug-in's ImGui calls: each control takes a label and a separate id ("label###id"), so ids
/// never depend on labels, and labels may hold % or ##. Actions run when the control is used.
/// </summary>
internal sealed class UiWindow
{
    private static string L(string label, string id) => label.Replace("##", "# #") + "###" + id;

    public void TextDisabled(string text) => ImGui.TextDisabled(text.Replace("%", "%%"));
    public void TextWrapped(string text) => ImGui.TextWrapped(text.Replace("%", "%%"));
    public void TextColored(uint color, string text) => ImGui.TextColored(ImGui.ColorConvertU32ToFloat4(color), text.Replace("%", "%%"));
    public void Tooltip(string text) => SafeImGui.SetItemTooltip(text);
    public void SameLine() => ImGui.SameLine();
    public void Separator() => ImGui.Separator();
    public void Indent(float w) => ImGui.Indent(w);
    public void Unindent(float w) => ImGui.Unindent(w);
    public void PushStyleColor(int slot, uint color) => ImGui.PushStyleColor((ImGuiCol)slot, color);
    public void PopStyleColor() => ImGui.PopStyleColor();
    public bool CollapsingHeader(string label, string id, bool defaultOpen)
        => ImGui.CollapsingHeader(L(label, id), defaultOpen ? ImGuiTreeNodeFlags.DefaultOpen : ImGuiTreeNodeFlags.None);

    /// <summary>An object's image: its place, kept.</summary>
    public void Image(int kind, uint objectId, float w, float h) => ImGui.Dummy(new Vector2(w, h));

    public void Checkbox(string label, string id, bool value, Action<bool> onChange)
    {
        bool v = value;
        if (ImGui.Checkbox(L(label, id), ref v)) onChange(v);
    }

    public void Button(string label, string id, Action onClick)
    {
        if (ImGui.Button(L(label, id))) onClick();
    }

    public void SmallButton(string label, string id, Action onClick)
    {
        if (ImGui.SmallButton(L(label, id))) onClick();
    }

    public void Selectable(string label, string id, bool selected, Action onClick)
    {
        if (ImGui.Selectable(L(label, id), selected)) onClick();
    }

    public void SliderInt(string label, string id, int value, int min, int max, Action<int> onChange)
    {
        int v = value;
        if (ImGui.SliderInt(L(label, id), ref v, min, max) && v != value) onChange(v);
    }

    public void Combo(string label, string id, int current, IReadOnlyList<string> items, Action<int> onChange)
    {
        int at = current;
        // The whole list opens at once, so every choice can be seen and picked.
        if (ImGui.Combo(L(label, id), ref at, items.ToArray(), items.Count, items.Count) && at != current) onChange(at);
    }

    /// <summary>Calls back with the text on every change, and with enter = true when Enter is pressed.</summary>
    public void InputText(string label, string id, string value, int maxLength, Action<string, bool> onChange, uint flags)
    {
        string text = value;
        bool enter = ImGui.InputText(L(label, id), ref text, (uint)maxLength, (ImGuiInputTextFlags)flags)
                     && (flags & (uint)ImGuiInputTextFlags.EnterReturnsTrue) != 0;
        if (text != value || enter) onChange(text, enter);
    }
}
