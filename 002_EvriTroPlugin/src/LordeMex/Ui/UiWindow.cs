using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.Shared;

namespace EvriTro.Plugin.LordeMex.Ui;

/// <summary>What an image shows: an item's icon, a spell's, or a texture by id.</summary>
internal enum UiImage { Item, Spell, Texture }

internal static class UiFormat
{
    /// <summary>A colour from its parts, as ImGui packs it (ABGR).</summary>
    public static uint Rgb(int r, int g, int b, int a = 255)
        => (uint)((a & 0xFF) << 24 | (b & 0xFF) << 16 | (g & 0xFF) << 8 | (r & 0xFF));
}

internal static class UiColors
{
    public static readonly uint Gold = UiFormat.Rgb(230, 190, 90);
}

/// <summary>
/// The plug-in's ImGui calls: each control takes a label and a separate id (so ids never depend on
/// the label), and runs its action when used.
/// </summary>
internal sealed class UiWindow
{
    /// <summary>The host's icon textures by kind and id (0 none), or null when it gives none: an image then keeps its place empty.</summary>
    private readonly Func<UiImage, uint, nint>? _icons;

    public UiWindow(Func<UiImage, uint, nint>? icons) => _icons = icons;

    private static string L(string label, string id) => label.Replace("##", "# #") + "###" + id;

    public void Text(string text) => ImGui.TextUnformatted(text);
    public void TextDisabled(string text) => ImGui.TextDisabled(text.Replace("%", "%%"));
    public void TextWrapped(string text) => ImGui.TextWrapped(text.Replace("%", "%%"));
    public void TextColored(uint color, string text) => ImGui.TextColored(ImGui.ColorConvertU32ToFloat4(color), text.Replace("%", "%%"));
    public void SameLine() => ImGui.SameLine();
    public void Dummy(float w, float h) => ImGui.Dummy(new Vector2(w, h));
    public void Tooltip(string text) => SafeImGui.SetItemTooltip(text);

    public void BeginChild(string id, float w, float h, bool border = false) => ImGui.BeginChild(id, new Vector2(w, h), border);
    public void EndChild() => ImGui.EndChild();

    public void Image(UiImage kind, uint id, float w, float h, uint tint = 0xFFFFFFFF)
    {
        nint texture = _icons?.Invoke(kind, id) ?? 0;
        if (texture != 0) ImGui.Image(texture, new Vector2(w, h), Vector2.Zero, Vector2.One, ImGui.ColorConvertU32ToFloat4(tint));
        else ImGui.Dummy(new Vector2(w, h));
    }

    public void Selectable(string label, string id, bool selected, Action onClick, float iconWidth = 0)
    {
        if (ImGui.Selectable(L(label, id), selected)) onClick();
    }

    public void Button(string label, string id, Action onClick)
    {
        if (ImGui.Button(L(label, id))) onClick();
    }

    public void SmallButton(string label, string id, Action onClick)
    {
        if (ImGui.SmallButton(L(label, id))) onClick();
    }

    public void ToggleButton(string label, string id, bool on, Action onClick)
    {
        if (on) ImGui.PushStyleColor(ImGuiCol.Button, ImGui.GetColorU32(ImGuiCol.ButtonActive));
        bool pressed = ImGui.Button(L(label, id));
        if (on) ImGui.PopStyleColor();
        if (pressed) onClick();
    }

    public void Combo(string label, string id, int current, IReadOnlyList<string> items, Action<int> onChange)
    {
        int at = current;
        if (ImGui.Combo(L(label, id), ref at, items.ToArray(), items.Count) && at != current) onChange(at);
    }

    /// <summary>Calls back with every change of the text, whatever the flags say about Enter.</summary>
    public void InputText(string label, string id, string value, int maxLength, Action<string> onChange, uint flags)
    {
        string text = value;
        ImGui.InputText(L(label, id), ref text, (uint)maxLength, (ImGuiInputTextFlags)flags);
        if (text != value) onChange(text);
    }
}
