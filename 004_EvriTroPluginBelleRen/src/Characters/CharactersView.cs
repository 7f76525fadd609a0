using System.Text.Json;

namespace EvriTro.Plugin.BelleRen.Characters;

// The Characters window's look apart from the draw code: the minimal line's cell math, the HP
// grading, the row dot and the /rn view command, all pure.
//
// Two views. Minimal is one borderless line per character; Full is the framed window with every
// column. The view is kept per character.
internal static class CharactersLook
{
    public const float LowHp = 0.5f;
    public const float CriticalHp = 0.25f;
    public const float RowHeight = 16.0f;
    public const float DotWidth = 12.0f;
    public const float Gap = 6.0f;

    // The HP bar and the compass arrow of the minimal line.
    public const float BarWidth = 24.0f;
    public const float MinBarWidth = 8.0f;
    public const float BarGap = 2.0f;
    public const float BarHeight = 4.0f;
    public const float ArrowWidth = 14.0f;
    public const float MinNameWidth = 30.0f;

    public const string Usage = "usage: /rn view [minimal|full] (alone: the view now)";

    // One character's HP grade: dead, unknown without vitals, else by the fraction. Pure (test seam).
    public static HpWarn Hp(CharacterRow r)
    {
        if (r.StateKind == CharStateKind.Dead) return HpWarn.Dead;
        return r.HasVitals ? Hp(r.Hp.Fraction) : HpWarn.Unknown;
    }

    public static HpWarn Hp(float fraction)
    {
        if (fraction <= 0f) return HpWarn.Dead;
        if (fraction <= CriticalHp) return HpWarn.Critical;
        if (fraction <= LowHp) return HpWarn.Low;
        return HpWarn.Ok;
    }

    // The row's dot (its colour comes from the model's StateKind grade). Pure (test seam).
    public static CharDot Dot(CharacterRow r)
    {
        if (r.LoggedOut || r.StateKind == CharStateKind.NoStatus) return CharDot.Off;
        if (r.IsSelf) return CharDot.Self;
        if (r.StateKind == CharStateKind.Dead) return CharDot.Dead;
        if (r.Stale) return CharDot.Stale;
        return r.StateKind switch
        {
            CharStateKind.Portal => CharDot.Portal,
            CharStateKind.Fighting => CharDot.Fighting,
            CharStateKind.Botting => CharDot.Botting,
            _ => CharDot.Idle,
        };
    }

    // The minimal row's one-line shape for a width: how wide the name column gets, whether the
    // bars show and how wide, and whether the distance reads, at the menu's scale k.
    public static MinimalLine Minimal(float width, float nameWidth, float distWidth, float k = 1.0f)
    {
        if (k <= 0f) k = 1f;
        float dotWidth = DotWidth * k, gap = Gap * k, barGap = BarGap * k;
        float barsWidth = 3f * BarWidth * k + 2f * barGap;
        float distBlock = gap + ArrowWidth * k + distWidth;

        if (distWidth > 0f && width >= dotWidth + nameWidth + gap + barsWidth + distBlock)
            return new MinimalLine(nameWidth, true, BarWidth * k, true);

        // No room for the distance: trim the name, down to its floor, to keep the bars.
        float minName = MathF.Min(nameWidth, MinNameWidth * k);
        float name = Math.Clamp(width - dotWidth - gap - barsWidth, minName, nameWidth);
        if (width >= dotWidth + name + gap + barsWidth)
            return new MinimalLine(name, true, BarWidth * k, false);

        // Too narrow for full bars: the three share what is left.
        float third = (width - dotWidth - minName - gap - 2f * barGap) / 3f;
        if (third >= MinBarWidth * k)
            return new MinimalLine(minName, true, MathF.Floor(third), false);

        // Narrower still: the name is clipped, the bars are off.
        return new MinimalLine(Math.Max(0f, Math.Min(nameWidth, width - dotWidth)), false, 0f, false);
    }

    // The minimal window's height for the rows it shows, at scale k.
    public static float MinimalHeight(int rows, float k = 1.0f)
        => MathF.Ceiling((Math.Max(1, rows) * RowHeight + 4f) * (k <= 0f ? 1f : k));

    // The view's name; the reverse of TryParse. Pure (test seam).
    public static string Name(CharactersViewMode mode) => mode == CharactersViewMode.Full ? "full" : "minimal";

    public static bool TryParse(string text, out CharactersViewMode mode)
    {
        switch ((text ?? "").Trim().ToLowerInvariant())
        {
            case "minimal" or "compact" or "min" or "bare":
                mode = CharactersViewMode.Minimal; return true;
            case "full" or "edit" or "framed":
                mode = CharactersViewMode.Full; return true;
            default:
                mode = CharactersViewMode.Minimal; return false;
        }
    }

    // A setting string read back into a view; anything unknown is the default. Pure (test seam).
    public static CharactersViewMode FromSetting(string text)
        => TryParse(text, out var mode) ? mode : CharactersViewMode.Minimal;

    // /rn view: no argument shows the current view; a name or toggle switches it. The mode is kept
    // per character, so the change is only accepted logged in (Changed is false when nothing moves).
    // Pure (test seam).
    public static ViewAnswer Command(string args, CharactersViewMode current, bool loggedIn)
    {
        var text = (args ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0)
            return new ViewAnswer(true, current, false, Describe(current, "the Characters window is in the "));

        CharactersViewMode next;
        if (text == "toggle")
            next = current == CharactersViewMode.Full ? CharactersViewMode.Minimal : CharactersViewMode.Full;
        else if (!TryParse(text, out next))
            return new ViewAnswer(false, current, false, Usage);

        if (!loggedIn)
            return new ViewAnswer(false, current, false, "log in first: the view is kept per character.");

        bool changed = next != current;
        return new ViewAnswer(true, next, changed,
            Describe(next, changed ? "the Characters window now shows the " : "the Characters window is already in the "));
    }

    public static string Describe(CharactersViewMode mode, string head)
        => head + (mode == CharactersViewMode.Full
            ? "full view (every column; move and resize it here). /rn view minimal for the small one."
            : "minimal view (one line per character, no frame). /rn view full for every column, to move or resize it.");
}

internal readonly record struct ViewAnswer(bool Ok, CharactersViewMode Next, bool Changed, string Reply);

// The minimal row's shape: the name column's width, whether the bars show and how wide each is,
// and whether the distance reads.
internal readonly record struct MinimalLine(float NameWidth, bool Bars, float BarWidth, bool Distance)
{
    public float Width(float k, float distWidth)
        => CharactersLook.DotWidth * k + NameWidth + (Bars ? CharactersLook.Gap * k + 3f * BarWidth + 4f * k : 0f)
            + (Distance ? CharactersLook.Gap * k + CharactersLook.ArrowWidth * k + distWidth : 0f);
}
