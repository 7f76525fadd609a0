/*
 * Draws the quantity window from a view, the current quantity and an optional status, and changes
 * nothing itself: a pressed button goes to click as Split, Give or Buy, and a newly chosen pack
 * goes to pick. Vendor mode shows the quote's price line, the most that can be bought and a Buy
 * button. Other modes show the pack combo, Split and Give.
 */
using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.LordeMex.ShortcutBar;

namespace EvriTro.Plugin.LordeMex.Quantity;

/// <summary>The quantity panel: what is selected, the quantity, the pack a split goes into, and the Split, Give and Buy buttons.</summary>
internal sealed class QuantityPanel
{
    public const string Title = "Quantity";

    public void Draw(QuantityView v, int value, QtyStatus? status, Action<QtyClick> click, Action<QtyPack> pick)
    {
        var s = v.Subject;
        ImGui.SetNextWindowPos(new Vector2(320f, 20f), ImGuiCond.FirstUseEver);
        // The size is set on every frame with no condition, so together with NoResize the window
        // always stays 340 by 135.
        ImGui.SetNextWindowSize(new Vector2(340f, 135f));
        ImGui.Begin(Title, ImGuiWindowFlags.NoResize | ImGuiWindowFlags.NoFocusOnAppearing);
        ImGui.TextUnformatted(s.Mode == QtyMode.Vendor && s.Quote != null
            ? $"{s.Name}: {s.Quote.PriceLine(value)}; you can buy {QuantityRules.N(s.MaxBuy)}"
            : $"{s.Name}: a stack of {QuantityRules.N(s.Stack)}");
        ImGui.TextUnformatted($"Quantity {QuantityRules.N(value)}  (/rdef qty <number|max|half>)");
        // While v.Busy, the combo and buttons are drawn greyed and take no clicks; EndDisabled
        // must come before End.
        ImGui.BeginDisabled(v.Busy);
        // The combo only appears when there are at least two packs to choose from.
        if (s.Mode != QtyMode.Vendor && v.CanSplit && v.Targets.Length > 1)
        {
            int at = v.TargetIndex;
            ImGui.SetNextItemWidth(200f);
            // Combo also returns true when the current entry is chosen again, so pick fires only
            // when the index really changes.
            if (ImGui.Combo("Into", ref at, v.Targets.Select(t => t.Where).ToArray(), v.Targets.Length) && at != v.TargetIndex)
                pick(v.Targets[at]);
        }
        if (s.Mode == QtyMode.Vendor)
        {
            if (ImGui.Button("Buy")) click(QtyClick.Buy);
        }
        else
        {
            if (v.CanSplit && v.Target is { } target && ImGui.Button($"Split into {target.Label}")) click(QtyClick.Split);
            if (v.CanGive && v.GiveTo != 0)
            {
                ImGui.SameLine();
                if (ImGui.Button($"Give to {v.GiveName}")) click(QtyClick.Give);
            }
        }
        ImGui.EndDisabled();
        if (status != null) ImGui.TextWrapped(status.Text);
        ImGui.End();
    }
}
