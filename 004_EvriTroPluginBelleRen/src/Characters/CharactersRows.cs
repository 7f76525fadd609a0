using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvriTro.Plugin.BelleRen.Characters;

// One vital's draw parameters: the filled fraction and the overlay text.
readonly record struct CharVital(float Fraction, string Text);

// One ready-to-draw character card. The strings (place, tooltip) are already built here.
sealed class CharacterRow
{
    public string Name = "";
    public bool IsSelf;
    public bool LoggedOut;
    public uint Id;                 // object id; 0 on an old client's row
    public bool InView;             // the id still resolves to someone standing near us
    public bool HasVitals;
    public CharVital Hp, St, Mp;
    public string OtherWorld = "";  // the other character's world when it differs from ours
    public bool Measured;           // same dungeon or overworld: distance and bearing are real
    public float Bearing = float.NaN;
    public string DistanceText = "";
    public string Compass = "";     // direction to a measured target
    public string Location = "";    // measured place, or coordinates, or a named dungeon
    public CharStateKind StateKind;
    public string StateText = "";
    public bool Stale;
    public string StaleText = "";
    public string Tooltip = "";
}

// What the Characters card draws, plus the one-line footer status.
sealed class CharactersView
{
    public static readonly CharactersView Empty = new([], "Waiting for BelleRen...", "", 0);

    public CharactersView(CharacterRow[] rows, string status, string myName, uint selectedId)
    {
        Rows = rows;
        Status = status;
        MyName = myName;
        SelectedId = selectedId;
    }

    public CharacterRow[] Rows { get; }
    public string Status { get; }
    public string MyName { get; }
    public uint SelectedId { get; }
}

// Turns the directory plus our own live state into the card rows. Headless except the two delegates, so the
// whole selection/measure/portal/stale logic is testable without ImGui.
static class CharactersRows
{
    static readonly System.Func<uint, bool> IsOverworldBlock = AtlasNames.IsMapLandblock;
    static readonly System.Func<uint, string> DungeonName = AtlasNames.DungeonName;

    public static CharactersView Build(NetCharSnapshot snap, ICharacterGame game)
    {
        bool inWorld = game.InWorld && game.PlayerId != 0;
        uint myCell = 0; float mx = 0, my = 0, mz = 0;
        bool havePose = inWorld && game.TryGetPose(out myCell, out mx, out my, out mz)
                        && (myCell >> 16) != 0;
        if (!havePose) { myCell = 0; mx = my = mz = 0; }
        bool portal = game.Portaling;

        var clients = new List<NetCharEntry>(snap.Clients);
        clients.Sort(CharactersModel.CompareRows);

        var rows = new List<CharacterRow>(clients.Count + 1);
        string myName = snap.MyName;
        if (inWorld)
        {
            if (myName.Length == 0 && game.TryGetName(game.PlayerId, out string? own)) myName = own;
            rows.Add(SelfRow(game, myName, snap.MyWorld, havePose, myCell, mx, my, portal));
        }

        int listed = 0, stale = 0;
        foreach (NetCharEntry e in clients)
        {
            CharacterRow row = OtherRow(game, e, snap.MyWorld, canMeasure: havePose && !portal,
                                        myCell, mx, my, mz);
            rows.Add(row);
            if (!row.LoggedOut) listed++;
            if (row.Stale) stale++;
        }

        string status;
        if (!snap.Online && snap.Version.Length > 0)
            status = "BelleRen is offline" + (snap.Offline.Length > 0 ? ": " + snap.Offline : ".");
        else if (clients.Count == 0)
            status = "No other EvriTro clients with BelleRen on this PC.";
        else status = listed == 1 ? "1 other character" : listed + " other characters";
        if (stale > 0) status += $" ({stale} not updating)";

        return new CharactersView(rows.ToArray(), status, myName, inWorld ? game.SelectedId : 0);
    }

    // Your own live pool and place: no staleness, read straight from the game.
    static CharacterRow SelfRow(ICharacterGame game, string name, string world, bool havePose,
                                uint cell, float x, float y, bool portaling)
    {
        var row = new CharacterRow
        {
            Name = name.Length > 0 ? name : "You",
            IsSelf = true,
            Id = game.PlayerId,
            StateText = "this client",
        };
        if (game.TryGetVitals(out uint hp, out uint hpMax, out uint st, out uint stMax, out uint mp, out uint mpMax)
            && hpMax > 0)
        {
            row.HasVitals = true;
            row.Hp = Vital(hp, hpMax);
            row.St = Vital(st, stMax);
            row.Mp = Vital(mp, mpMax);
        }
        if (portaling) row.Location = "portal space";
        else if (havePose)
        {
            uint runId = cell >> 16;
            bool place = CharactersModel.IsOutdoorCell(cell) || IsOverworldBlock(runId);
            row.Location = place ? CharactersModel.Coords(cell, x, y) : AtlasNames.DungeonLabel(runId);
        }
        row.Tooltip = row.Name + " (this client)" + (world.Length > 0 ? "\n" + world : "");
        return row;
    }

    // Someone on the machine: a situation (logged out / portaling / walking around), a place when they're
    // in the same dungeon or landblock as us, and the click id when their object id still resolves.
    static CharacterRow OtherRow(ICharacterGame game, NetCharEntry e, string myWorld, bool canMeasure,
                                 uint myCell, float mx, float my, float mz)
    {
        (string state, CharStateKind kind) = CharactersModel.State(e);
        var row = new CharacterRow
        {
            Name = e.LoggedIn && e.Name.Length > 0 ? e.Name : "Not logged in (pid " + e.Pid.ToString(CultureInfo.InvariantCulture) + ")",
            LoggedOut = kind == CharStateKind.LoggedOut,
            Id = e.Id,
            StateText = state,
            StateKind = kind,
            Stale = CharactersModel.IsStale(e),
        };
        if (row.Stale) row.StaleText = "no update " + (e.AgeMs / 1000).ToString(CultureInfo.InvariantCulture) + " s";

        bool sameWorld = e.World.Length == 0 || myWorld.Length == 0
                         || string.Equals(e.World, myWorld, System.StringComparison.OrdinalIgnoreCase);
        if (!sameWorld) row.OtherWorld = e.World;

        if (e.HasVitals && e.HpMax > 0)
        {
            row.HasVitals = true;
            row.Hp = Vital(e.Hp, e.HpMax);
            row.St = Vital(e.St, e.StMax);
            row.Mp = Vital(e.Mp, e.MpMax);
        }

        // Where to measure from: the live in-view position of the named object when we have one, else the
        // directory snapshot.
        uint cell = e.Cell;
        float x = e.X, y = e.Y, z = e.Z;
        bool havePose = e.HasPose;
        if (sameWorld && e.Id != 0 && game.TryGetName(e.Id, out _))
        {
            row.InView = true;
            if (game.TryGetPosition(e.Id, out uint liveCell, out float lx, out float ly, out float lz)
                && (liveCell >> 16) != 0)
            {
                cell = liveCell; x = lx; y = ly; z = lz; havePose = true;
            }
        }

        if (row.LoggedOut) row.Location = "";
        else if (!sameWorld) row.Location = "on " + e.World;
        else if (e.Portal) row.Location = "portal space";
        else if (havePose)
        {
            CharPlace place = canMeasure
                ? CharactersModel.Locate(myCell, mx, my, mz, cell, x, y, z, IsOverworldBlock, DungeonName)
                : CharactersModel.Locate(0, 0, 0, 0, cell, x, y, z, IsOverworldBlock, DungeonName);
            row.Measured = place.Measured;
            row.Bearing = place.Bearing;
            row.DistanceText = place.Measured ? place.DistanceText : "elsewhere";
            row.Compass = place.Compass;
            row.Location = place.Location;
        }
        else if (e.HasCoords) row.Location = CharactersModel.CoordsText(e.Ns, e.Ew);

        row.Tooltip = Tooltip(e, row, cell, havePose);
        return row;
    }

    // The bottom vital strip: filled fraction plus the overlay text.
    static CharVital Vital(uint cur, uint max) =>
        new(CharactersModel.Fraction(cur, max), CharactersModel.VitalText(cur, max));

    static string Tooltip(NetCharEntry e, CharacterRow row, uint cell, bool hasPose)
    {
        var sb = new StringBuilder(200);
        sb.Append(row.Name).Append('\n');
        if (e.World.Length > 0) sb.Append(e.World).Append('\n');
        if (e.Tags.Length != 0) sb.Append("tags: ").Append(string.Join(", ", e.Tags)).Append('\n');
        sb.Append(row.StateText);
        if (e.HasBot && e.Action.Length > 0 && !e.Macro) sb.Append(" (last action: ").Append(e.Action).Append(')');
        sb.Append('\n');
        int place = sb.Length;
        if (row.Measured) sb.Append(row.DistanceText).Append(' ').Append(row.Compass).Append(", ");
        else if (hasPose && row.OtherWorld.Length == 0)
            sb.Append("Elsewhere: not in the same space as you (another dungeon or landblock), so no distance.\n");
        if (row.Location.Length > 0) sb.Append(row.Location);
        if (hasPose) sb.Append(" (LB ").Append((cell >> 16).ToString("X4", CultureInfo.InvariantCulture)).Append(')');
        if (sb.Length > place) sb.Append('\n');   // no empty line where nothing is known of the place
        if (e.AgeMs >= 0) sb.Append("status ").Append((e.AgeMs / 1000.0).ToString("0.0", CultureInfo.InvariantCulture)).Append(" s old\n");
        if (e.HasStatus && row.Id == 0) sb.Append("Its BelleRen is older than 0.1.1: no object id, so a click can't select it.");
        else if (row.InView) sb.Append("Click to select. Right-click for commands.");
        else sb.Append("Not in view: a click can't select it. Right-click for commands.");
        return sb.ToString();
    }
}
