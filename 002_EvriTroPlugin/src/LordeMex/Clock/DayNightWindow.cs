using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;
using static EvriTro.Plugin.Shared.DalvizoUi.DalvizoUi;

namespace EvriTro.Plugin.LordeMex.Clock;

/// <summary>
/// day/night as a chip, with the real time until it changes.
/// </summary>
internal sealed class DayNightWindow
{
    public const string Title = "Day/Night";
    public const string NotInWorld = "—";

    private readonly EvriTroHost _host;
    bool _shownDay;
    const float Pad = 5f, RowH = 16f, Mark = 14f, Gap = 4f, Radius = 4f;
    /// <summary>
    /// _uiScale scales layout lengths through Px and _textScale scales font sizes through Fs. Both start at 1,
    /// which means unscaled.
    /// </summary>
    float _uiScale = 1f, _textScale = 1f;
    /// <summary>
    /// -1 can never equal a ceiled count of seconds, so the first ready read always builds the
    /// label.
    /// </summary>
    long _shownSecond = -1L;
    string _label = NotInWorld;

    static readonly uint SunColor = Argb(0xFFF2C14Eu);
    static readonly uint MoonColor = Argb(0xFFB8C7F0u);

    public DayNightWindow(EvriTroHost host) => _host = host;

    float Px(float v) => v * _uiScale;
    float Fs(ImFontPtr f) => f.FontSize * _textScale;
    /// <summary>
    /// Alpha runs from 0 to 1 and becomes a byte, so .6 gives 153. Anything outside that range
    /// clamps to 0 or 255.
    /// </summary>
    static uint Alpha(uint c, float alpha) => WithAlpha(c, (uint)Math.Clamp(MathF.Round(alpha * 255f), 0, 255));

    /// <summary>the label, rebuilt only when the shown second or day/night changes.</summary>
    string Label(DayNightView v, double left)
    {
        // Resetting to -1 forces a rebuild on the next ready frame, even if the same second comes
        // back.
        if (!v.Ready) { _shownSecond = -1L; return _label = NotInWorld; }
        // Rounded up, so 0.2 s left still shows as 1 s rather than 0, and 59.3 shows as 60.
        long sec = (long)Math.Ceiling(left);
        // The day check is separate because the ceiled second can match across a change.
        if (sec != _shownSecond || v.Now.IsDay != _shownDay)
        {
            _shownSecond = sec; _shownDay = v.Now.IsDay;
            _label = DerethClock.Label(v.Now, left);
        }
        return _label;
    }

    /// <summary>The chip: sun or moon, the label, the tip on hover. False once right-clicked (hide).</summary>
    public bool Draw(DayNightView v, long nowMs)
    {
        double left = v.Ready ? v.SecondsLeft(nowMs) : 0d;
        string label = Label(v, left);
        ImGui.SetNextWindowPos(new Vector2(Px(20f), Px(20f)), ImGuiCond.FirstUseEver);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(Px(Pad), Px(Pad)));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, Px(Radius));
        ImFontPtr f = Font(DalvizoUiFont.Label);
        float h = Px(RowH), size = Fs(f), x = Px(Mark) + Px(Gap);
        float w = x + f.CalcTextSizeA(size, float.MaxValue, 0f, label).X;
        ImGui.SetNextWindowSize(new Vector2(w, h) + new Vector2(Px(Pad), Px(Pad)) * 2f);
        ImGui.Begin(Title, ImGuiWindowFlags.NoTitleBar | ImGuiWindowFlags.NoResize
            | ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoFocusOnAppearing);
        var dl = ImGui.GetWindowDrawList();
        Vector2 at = ImGui.GetCursorScreenPos();
        bool day = v.Ready && v.Now.IsDay;
        uint color = day ? SunColor : MoonColor;
        string glyph = day ? "\u2600" : "\u263E";
        Vector2 c = at + new Vector2(Px(Mark) * 0.5f, h * 0.5f);
        if (HasGlyph(glyph))
            dl.AddText(f, size, at + new Vector2(0f, (h - size) * 0.5f), color, glyph);
        else if (day)
            dl.AddCircleFilled(c, Px(Mark) * 0.4f, color);
        else
        {
            // A crescent: the moon, with the sky's colour cut out of one side.
            dl.AddCircleFilled(c, Px(Mark) * 0.4f, color);
            dl.AddCircleFilled(c + new Vector2(Px(3f), -Px(2f)), Px(Mark) * 0.36f, Background);
        }
        dl.AddText(f, size, at + new Vector2(x, (h - size) * 0.5f), Alpha(Text, v.Ready ? 1f : .6f), label);
        ImGui.InvisibleButton("##daynight", new Vector2(w, h));
        SafeImGui.SetItemTooltip(Tip(v, left));
        bool keep = !ImGui.IsItemClicked(ImGuiMouseButton.Right);
        ImGui.End();
        ImGui.PopStyleVar(2);
        return keep;
    }

    /// <summary>hover text: day or night, when it changes, and the real time until then.</summary>
    internal static string Tip(DayNightView v, double left)
    {
        if (!v.Ready)
            return "Day or night in Dereth, and the real minutes until it changes. Shown once you're in the world.\n"
                + "A Dereth day is 2 h 7 min of real time: 63.5 minutes of day, then 63.5 of night.\n"
                + "Drag to move; Ctrl+wheel: bigger or smaller; right-click: hide (/rdef daynight).";
        // Same ceiling as Label, so the chip and the tip agree. For example, 90.2 s becomes 91 s,
        // shown as "1 min 31 s".
        var t = TimeSpan.FromSeconds(Math.Ceiling(left));
        string wait = t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} min {t.Seconds} s" : $"{t.Seconds} s";
        return $"{(v.Now.IsDay ? "Day" : "Night")} now ({v.Now.HourName}). {v.Now.Next} comes at {v.Now.NextHourName}, in {wait} of real time.\n"
            + "A Dereth day is 2 h 7 min of real time: 63.5 minutes of day, then 63.5 of night.\n"
            + "Drag to move; Ctrl+wheel: bigger or smaller; right-click: hide (/rdef daynight).";
    }

    /// <summary>whether the label font has a glyph for the string's first character.</summary>
    static unsafe bool HasGlyph(string glyph)
    {
        ImFontPtr f = Font(DalvizoUiFont.Label);
        // glyph[0] throws on an empty string. A font that isn't loaded has a null pointer and
        // gives false.
        return f.NativePtr != null && f.FindGlyphNoFallback(glyph[0]).NativePtr != null;
    }
}
