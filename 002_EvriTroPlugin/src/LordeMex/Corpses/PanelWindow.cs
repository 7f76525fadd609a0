/*
 * Display data for a corpse panel: rows split into Mine and Others, and NotReady, an empty view
 * whose Ready flag is false.
 */
using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.LordeMex.Corpses;

internal sealed record CorpseRow(string Place, string Detail, string Tip, float Relative, CorpseRecord? Record, uint ObjectId);
internal sealed record CorpsesView(
    bool Ready,
    IReadOnlyList<CorpseRow> Mine,
    IReadOnlyList<CorpseRow> Others)
{
    public static readonly CorpsesView NotReady = new(false, Array.Empty<CorpseRow>(), Array.Empty<CorpseRow>());
}
