using System.Globalization;
using EvriTro.Plugin.Shared.DalvizoUi;

namespace EvriTro.Plugin.BelleRen.Characters;

// The Characters window's manifest: the framed window, and a frameless variant (no window
// chrome, height fitted to its content) for the docked strip.
internal static class CharactersManifest
{
    public const string Title = "Characters";
    public const string Surface = "window:characters";

    private static readonly string Head
        = "{\"version\":1,\"windows\":[{\"id\":\"characters\",\"title\":\"Characters\",\"surface\":"
        + '"' + Surface + "\",\"icon\":\"\\u" + ((int)DalvizoUi.IconEye[0]).ToString("X4", CultureInfo.InvariantCulture) + "\",";

    public static readonly string Json = Head
        + "\"width\":420,\"height\":260,\"minWidth\":280,\"minHeight\":140,\"bar\":true,\"edgeToEdge\":true}]}";

    public static readonly string FramelessJson = Head
        + "\"width\":420,\"height\":120,\"minWidth\":160,\"minHeight\":20,\"bar\":true,\"edgeToEdge\":true"
        + ",\"chrome\":\"none\",\"fitHeight\":true" + "}]}";

    public static string For(bool framelessWindows) => framelessWindows ? FramelessJson : Json;
}
