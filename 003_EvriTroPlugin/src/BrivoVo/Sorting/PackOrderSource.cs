/*
 * Four named cases; an unset value defaults to NoEngine, which is zero.
 */
namespace EvriTro.Plugin.BrivoVo.Sorting;

internal enum PackOrderSource
{
    NoEngine,
    NotSeen,
    Mismatch,
    Known
}
