using System;
using System.Collections.Generic;

namespace EvriTro.Plugin.LordeMex.Corpses;

// One entry per corpse this character has produced that still exists somewhere.
// A corpse it cannot place is listed anyway with what is known.
internal sealed class CorpseRecord
{
    public DateTime DiedUtc = DateTime.MinValue;     // MinValue: a corpse we found without knowing who died.
    public DateTime RotsUtc = DateTime.MinValue;      // MinValue: level unknown, so unknowable.
    public uint Cell;                                 // a full cell carrying the indoors flag; 0 = server coords.
    public float X, Y, Z;                             // landblock-local, for distance.
    public double Ns, Ew;                             // roleplay coords; only for a corpse we could not place.
    public bool ServerCoords;
    public uint ObjectId;                             // 0 until we have seen it.
    public DateTime SeenUtc = DateTime.MinValue;
    public DateTime OpenedUtc = DateTime.MinValue;
    public DateTime AbsentSinceUtc = DateTime.MinValue;

    /// <summary>
    /// A cell whose low 16 bits are 0x100 or more is indoors. Cell 0 means not placed, so it is
    /// never indoors.
    /// </summary>
    public bool Indoors => Cell != 0 && (Cell & 0xFFFF) >= 0x100;
    public uint Landblock => Cell >> 16;

    // The coordinates a corpse is reported at, from whichever we hold.
    public bool TryCoords(out double ns, out double ew)
        => ServerCoords ? (ns = Ns, ew = Ew, true).Item3
        : CorpseBook.MapCoords(Cell, X, Y, out ns, out ew);
}

/// <summary>
/// Holds at most MaxCorpses records, newest first. Every change bumps Revision so a view can tell
/// when to rebuild.
/// </summary>
internal sealed class CorpseBook
{
    public const int MaxCorpses = 20;
    public static readonly TimeSpan DeathWindow = TimeSpan.FromMinutes(2);  // my own death message to the line saying which corpse is mine
    public static readonly TimeSpan RotGrace = TimeSpan.FromMinutes(10);    // kept while we wait for the server to confirm the decay
    public static readonly TimeSpan UnknownKeep = TimeSpan.FromHours(48);   // a corpse we never saw die, or whose level we never learned
    public static readonly TimeSpan LootedWindow = TimeSpan.FromMinutes(15); // a fresh look that found nothing there is a looted corpse
    public static readonly TimeSpan AbsentFor = TimeSpan.FromSeconds(10);   // how long a corpse must be gone before we concede it

    public const double BesideYou = 10;     // a corpse within this stands where my own death message said
    public const double MatchDistance = 15; // we can only match a corpse we already knew where was
    public const double MatchDistanceCoords = 25; // for corpses known only by server coordinates

    private readonly List<CorpseRecord> _list = new();
    private DateTime _nothingDroppedUtc = DateTime.MinValue;

    public IReadOnlyList<CorpseRecord> Corpses => _list;
    public int Revision { get; private set; }

    /// <summary>
    /// Replaces the whole list. Trim re-sorts it and drops records past MaxCorpses, and Revision
    /// bumps even if the records are the same.
    /// </summary>
    public void Load(IEnumerable<CorpseRecord> records)
    {
        _list.Clear();
        _list.AddRange(records);
        Trim();
        Revision++;
    }

    /// <summary>
    /// Five minutes per level with a floor of one hour: level 10 gives 3600 s (the floor) and level
    /// 20 gives 6000 s. A level of 0 or below gives MinValue, meaning rot time unknown.
    /// </summary>
    public static DateTime RotTime(DateTime diedUtc, int level)
        => level <= 0 ? DateTime.MinValue : diedUtc + TimeSpan.FromSeconds(Math.Max(3600, level * 300));

    public void Died(DateTime now, uint cell, float x, float y, float z, int level)
    {
        // Within DeathWindow after the nothing-dropped line, a death makes no record at all.
        if (now - _nothingDroppedUtc < DeathWindow) return;   // it said so; nothing to account for
        var recent = Recent(now);
        // Only a recent record with no cell, placed by the server line alone, takes this position.
        // With no recent record, or one already placed, a new record is added.
        if (recent?.Cell == 0)
        {
            recent.Cell = cell; recent.X = x; recent.Y = y; recent.Z = z; // the place was unknown; this fixes it
            Changed();
        }
        else
        {
            Add(new CorpseRecord { DiedUtc = now, RotsUtc = RotTime(now, level), Cell = cell, X = x, Y = y, Z = z });
        }
    }

    public void ServerLine(DateTime now, double ns, double ew, int level)
    {
        // The server line fills in the most recent death. Without one it makes a record placed
        // only by map coordinates.
        var recent = Recent(now);
        if (recent != null)
        {
            recent.Ns = ns; recent.Ew = ew; recent.ServerCoords = true;   // the line is the server's own words
            Changed();
        }
        else
        {
            Add(new CorpseRecord { DiedUtc = now, RotsUtc = RotTime(now, level), Ns = ns, Ew = ew, ServerCoords = true });
        }
    }

    // A death when there was nothing to collect closes the window: what this records then
    // is a corpse that never carried anything.
    public void NothingDropped(DateTime now)
    {
        _nothingDroppedUtc = now;
        var recent = Recent(now);
        // Only a record not yet tied to a seen object is dropped.
        if (recent is { ObjectId: 0 })
        {
            _list.Remove(recent);
            Changed();
        }
    }

    // A corpse we can see is either one we know or a new one. Matching is by id first, and
    // failing that by a known corpse still where it was (a live corpse cannot move).
    public CorpseRecord Seen(DateTime now, uint objectId, uint cell, float x, float y, float z)
    {
        CorpseRecord? found = null;
        foreach (var c in _list) if (c.ObjectId == objectId) { found = c; break; }
        if (found == null)
        {
            // Nearest first: two corpses can be alive at once, and the first to pass can
            // be the farther one and steal the other's record.
            double nearest = double.MaxValue;
            foreach (var c in _list)
                if (c.ObjectId == 0)
                {
                    var d = Distance(c, cell, x, y, z);
                    // A record known only by server coordinates gets the wider radius: 25 instead
                    // of 15.
                    if (d <= (c.Cell != 0 ? MatchDistance : MatchDistanceCoords) && d < nearest) { nearest = d; found = c; }
                }
        }
        if (found == null)
        {
            // Death and rot stay unknown, so Expired keeps this record for UnknownKeep after
            // SeenUtc.
            found = new CorpseRecord { DiedUtc = DateTime.MinValue, RotsUtc = DateTime.MinValue,
                ObjectId = objectId, Cell = cell, X = x, Y = y, Z = z, SeenUtc = now };
            Add(found);
            return found;
        }
        // A shift under half a unit in X or Y, or any change in Z alone, does not bump Revision.
        // SeenUtc is updated either way.
        bool moved = found.ObjectId != objectId || found.Cell != cell || MathF.Abs(found.X - x) > 0.5f || MathF.Abs(found.Y - y) > 0.5f;
        found.ObjectId = objectId; found.Cell = cell; found.X = x; found.Y = y; found.Z = z; found.SeenUtc = now;
        if (moved) Changed();
        return found;
    }

    public void Opened(uint objectId, DateTime now)
    {
        // An unknown id is ignored, and Revision is not bumped.
        foreach (var c in _list) if (c.ObjectId == objectId) { c.OpenedUtc = now; return; }
    }

    public bool Gone(uint objectId)
    {
        var at = _list.FindIndex(c => c.ObjectId == objectId);
        if (at < 0) return false;
        _list.RemoveAt(at);
        Changed();
        return true;
    }

    // Looting what is there and walking away reaches no message at all: a corpse with
    // nothing in it announces nothing when its window closes.
    public static bool VanishMeansGone(CorpseRecord c, double distance, DateTime now)
        => c.OpenedUtc != DateTime.MinValue && now - c.OpenedUtc < LootedWindow   // the window we just opened closed: looting removes it
        || c.RotsUtc != DateTime.MinValue && now >= c.RotsUtc - TimeSpan.FromMinutes(5) // decay messages are not certain to arrive
        || distance <= BesideYou;

    // Missing from view is not gone: a corpse is conceded only when we stand beside where
    // it was, its death is not fresh, and it has stayed out of view for a while.
    public static bool NotThere(CorpseRecord c, double distance, bool inView, DateTime now)
    {
        // Anything suggesting the corpse may still be there resets the absent clock, so the
        // AbsentFor wait starts over.
        if (inView || distance > BesideYou || (c.DiedUtc != DateTime.MinValue && now - c.DiedUtc < DeathWindow))
        { c.AbsentSinceUtc = DateTime.MinValue; return false; }
        if (c.AbsentSinceUtc == DateTime.MinValue) c.AbsentSinceUtc = now;
        return now - c.AbsentSinceUtc >= AbsentFor;
    }

    public bool Forget(CorpseRecord record)
    {
        if (!_list.Remove(record)) return false;
        Changed();
        return true;
    }

    public void Clear() { if (_list.Count > 0) { _list.Clear(); Changed(); } }

    // What rotted while nobody was looking, and what was only ever seen for a moment.
    public bool Expire(DateTime now)
    {
        var removed = _list.RemoveAll(c => Expired(c, now));
        if (removed > 0) Changed();
        return removed > 0;
    }

    public static bool Expired(CorpseRecord c, DateTime now)
    {
        // A known rot time decides on its own, with RotGrace added. Otherwise the clock runs from
        // the later of death and sighting. A record with neither never expires.
        if (c.RotsUtc != DateTime.MinValue) return now > c.RotsUtc + RotGrace;
        var last = c.DiedUtc > c.SeenUtc ? c.DiedUtc : c.SeenUtc;
        return last != DateTime.MinValue && now > last + UnknownKeep;
    }

    // Distance between a corpse and a position: 192 units a landblock, 240 a map unit.
    public static double Distance(CorpseRecord c, uint cell, float x, float y, float z)
    {
        if (c.Cell != 0)
        {
            var recordIndoors = c.Indoors;
            var cellIndoors = (cell & 0xFFFF) >= 0x100;
            // Across landblocks, an indoor cell gives infinity, so such a corpse is never matched
            // or conceded by distance.
            if ((recordIndoors || cellIndoors) && c.Landblock != cell >> 16) return double.PositiveInfinity; // no distance is meaningful there
            // Example: cell x byte 127 with local x 10 gives 127*192 + 10 = 24394.
            var h = Global(c.Cell, c.X, true) - Global(cell, x, true);
            var v = Global(c.Cell, c.Y, false) - Global(cell, y, false);
            var dz = c.Z - z;
            return Math.Sqrt(h * h + v * v + dz * dz);
        }
        // A record with neither a cell nor server coordinates is infinitely far from everything.
        if (!c.ServerCoords || (cell & 0xFFFF) >= 0x100                // indoors Ns is meaningless
            || !MapCoords(cell, x, y, out var ns, out var ew)) return double.PositiveInfinity;
        // Whole person distance from whole map coordinates: rebasing both to per-landblock
        // values first turns a one-landblock offset into a wrong metre figure.
        double h2 = (c.Ns - ns) * 240, v2 = (c.Ew - ew) * 240;
        return Math.Sqrt(h2 * h2 + v2 * v2);
    }

    /// <summary>
    /// x takes the top byte of the cell, y the byte below it.
    /// </summary>
    public static double Global(uint cell, float local, bool x)
        => (((x ? cell >> 24 : cell >> 16) & 0xFF) * 192.0) + local;

    // EW = ((cell.x*8 + x/24 - 1019.5) / 10), NS = ((cell.y*8 + y/24 - 1019.5) / 10).
    public static bool MapCoords(uint cell, float x, float y, out double ns, out double ew)
    {
        ns = ew = 0;
        var landblock = cell >> 16;
        // A cell with a zero landblock yields no coordinates.
        if (landblock == 0) return false;
        // Example: x byte 127 with local x 96 gives (1016 + 4 - 1019.5) / 10 = 0.05 east.
        ew = ((cell >> 24 & 0xFF) * 8.0 + x / 24.0 - 1019.5) / 10.0;
        ns = ((cell >> 16 & 0xFF) * 8.0 + y / 24.0 - 1019.5) / 10.0;
        return true;
    }

    // My own death that happened recently enough to be the one I am now being told about.
    private CorpseRecord? Recent(DateTime now)
    {
        CorpseRecord? best = null;
        foreach (var c in _list)
            if (c.DiedUtc != DateTime.MinValue && now - c.DiedUtc < DeathWindow && (best == null || c.DiedUtc > best.DiedUtc))
                best = c;
        return best;
    }

    private void Add(CorpseRecord c) { _list.Add(c); Trim(); Changed(); }

    private void Trim()
    {
        // Sorted newest first by death time, else by sighting time. Records with neither sort
        // last, so trimming drops them first.
        _list.Sort((a, b) => When(b).CompareTo(When(a)));
        if (_list.Count > MaxCorpses) _list.RemoveRange(MaxCorpses, _list.Count - MaxCorpses);
    }

    private static DateTime When(CorpseRecord c) => c.DiedUtc != DateTime.MinValue ? c.DiedUtc : c.SeenUtc;

    private void Changed() => Revision++;
}
