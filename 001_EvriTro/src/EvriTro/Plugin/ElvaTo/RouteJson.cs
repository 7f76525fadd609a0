using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace EvriTro.Plugin.ElvaTo;

/// <summary>
/// Helpers for building JSON response documents by hand.
/// </summary>
internal static class RouteJson
{
    /// <summary>Serialises one document through a fresh writer and returns it
    /// as a string.</summary>
    public static string Write(Action<Utf8JsonWriter> body)
    {
        var buffer = new ArrayBufferWriter<byte>(512);
        // Disposing the writer flushes it, so the buffer is read only after the using block ends.
        using (var writer = new Utf8JsonWriter(buffer))
        {
            body(writer);
        }
        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    public static string Error(string why, string usage) => Write(w =>
    {
        w.WriteStartObject();
        w.WriteString("error", why);
        // usage is left out entirely when empty.
        if (usage.Length > 0) w.WriteString("usage", usage);
        w.WriteEndObject();
    });

    /// <summary>A number, or null where it is not finite: JSON has no way
    /// to say NaN.</summary>
    public static void Num(Utf8JsonWriter w, string name, double v, int digits)
    {
        // Math.Round rounds midpoints to even by default. For example, 12.345678 at 4 digits
        // becomes 12.3457.
        if (double.IsFinite(v)) w.WriteNumber(name, Math.Round(v, digits));
        else w.WriteNull(name);
    }

    public static void Place(Utf8JsonWriter w, string name, double ns, double ew)
    {
        w.WriteStartObject(name);
        Num(w, "ns", ns, 4);
        Num(w, "ew", ew, 4);
        w.WriteEndObject();
    }

    public static void Strings(Utf8JsonWriter w, string name, IEnumerable<string> values)
    {
        w.WriteStartArray(name);
        foreach (var v in values) w.WriteStringValue(v);
        w.WriteEndArray();
    }
}
