namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>One typed /rdef word. Pure: no game or ImGui types.
/// Only Verb is required; other fields default to zero or empty.</summary>
/// <param name="Verb">What the word asks for; Unknown when it names nothing.</param>
/// <param name="Slot">Optional: the armorset a named loadout verb acts on; 0 = the selected set.</param>
/// <param name="Text">Settings help tab, refusal tab, quantity item name (the rest of the line), or the distance choice.</param>
/// <param name="Error">Present when the word was understood but refused: the only text the chat shows.</param>
/// <param name="Amount">The qty verbs: how much; null on every other verb and on a qty verb that takes no number.</param>
internal sealed record DefCommand(
    DefVerb Verb,
    int Slot = 0,
    string Text = "",
    string Error = "",
    QtyAmount? Amount = null,
    int Count = 0);
