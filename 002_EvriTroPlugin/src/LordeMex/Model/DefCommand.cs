namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>
/// Only Verb is required; other fields default to zero or empty.
/// </summary>
internal sealed record DefCommand(
    DefVerb Verb,
    int Slot = 0,
    string Text = "",
    string Error = "",
    QtyAmount? Amount = null,
    int Count = 0);
