// Stand-in for the game client's SDK, continued: the inventory, selection, vendor, use, spell and
// key-bind members, applied to the in-memory World as the game would (a split makes a new stack, a
// give takes the stack away or is refused, a buy puts the items in the main pack).
namespace EvriTro.PluginSdk;

public sealed unsafe partial class EvriTroHost
{
    public const uint StackSize = 12, MaxStackSize = 11, ItemsCapacity = 6, CoinValue = 20, Burden = 5;

    /// <summary>The error the game answers a give with when the target won't take it.</summary>
    public const uint ErrorRefused = 0x2B;

    private int _refusalSeq, _tradeRequest, _useDoneSeq;
    private (uint Error, uint EventType, uint ObjectId) _lastRefusal;
    private VendorTradeStatus? _trade;
    private readonly Dictionary<string, string> _binds = new(StringComparer.OrdinalIgnoreCase);

    // ------------------------------------------------------------- containers

    public bool HasGetContainerContents => true;

    /// <summary>The ids a container holds (items, wielded items and packs), up to the buffer's length.</summary>
    public int GetContainerContents(uint container, uint[] buffer)
    {
        int n = 0;
        foreach (var o in World.Objects.Values.OrderBy(o => o.Place))
            if (o.Id != container && (o.Container == container || o.Wielder == container && container != 0))
            {
                if (n < buffer.Length) buffer[n] = o.Id;
                n++;
            }
        return n;
    }

    /// <summary>The ids of the objects that stand in the world (in no container, wielded by no one), up to the buffer's length.</summary>
    public int GetLandscapeObjects(uint[] buffer)
    {
        int n = 0;
        foreach (var o in World.Objects.Values)
            if (o.Container == 0 && o.Wielder == 0)
            {
                if (n < buffer.Length) buffer[n] = o.Id;
                n++;
            }
        return n;
    }

    public bool TryGetObjectOwnershipInfo(uint id, out uint container, out uint wielder, out uint owner)
    {
        var found = World.Objects.TryGetValue(id, out var o);
        container = o?.Container ?? 0;
        wielder = o?.Wielder ?? 0;
        owner = container != 0 && World.Objects.TryGetValue(container, out var c) && c.Container != 0 ? c.Container : container;
        return found;
    }

    public bool TryGetObjectBitfield(uint id, out uint bitfield)
    {
        bitfield = World.Objects.GetValueOrDefault(id)?.Bitfield ?? 0;
        return World.Objects.ContainsKey(id);
    }

    public bool Exists(uint id) => World.Objects.ContainsKey(id);

    public bool TryGetItemType(uint id, out uint type)
    {
        type = (uint)(World.Objects.GetValueOrDefault(id)?.Props.GetValueOrDefault(1u) ?? 0);
        return World.Objects.ContainsKey(id);
    }

    public bool HasGetObjectOwnershipInfo => true;
    public bool HasGetObjectWielderInfo => true;
    public bool HasGetObjectBitfield => true;
    public bool HasGetObjectWcid => true;

    public bool TryGetObjectWielderInfo(uint id, out uint wielder, out uint slot)
    {
        wielder = World.Objects.GetValueOrDefault(id)?.Wielder ?? 0;
        slot = 0;
        return World.Objects.ContainsKey(id);
    }

    /// <summary>The kind of thing it is: here the name stands for it.</summary>
    public bool TryGetObjectWcid(uint id, out uint wcid)
    {
        wcid = World.Objects.TryGetValue(id, out var o) ? (uint)o.Name.GetHashCode() & 0x7FFFFFFF : 0;
        return wcid != 0;
    }

    public bool HasContainerOrder => World.ContainerOrder;

    /// <summary>A container's slot order, or (packColumn) the player's pack column: its packs and foci (containers, item type 0x200) in order.</summary>
    public bool TryGetContainerOrder(uint container, bool packColumn, ref uint[]? order, out int count)
    {
        count = 0;
        if (!World.ContainerOrder || packColumn && !World.PackColumn) return false;
        var ids = World.Objects.Values.Where(o => o.Container == container && o.Wielder == 0
                && packColumn == (o.Props.GetValueOrDefault(ItemsCapacity) > 0 || (o.Props.GetValueOrDefault(1u) & 0x200) != 0))
            .OrderBy(o => o.Place).Select(o => o.Id).ToArray();
        if (order == null || order.Length < ids.Length) order = new uint[Math.Max(ids.Length, 16)];
        ids.CopyTo(order, 0);
        count = ids.Length;
        return true;
    }

    /// <summary>Moves an item into a container at a place in its slot order. An item marked to
    /// refuse is refused once (an inventory save failure naming it).</summary>
    public bool MoveObject(uint id, uint container, int placement)
    {
        if (!World.Objects.TryGetValue(id, out var o) || !World.Objects.ContainsKey(container)) return false;
        if (o.Refuses)
        {
            o.Refuses = false;
            Refuse(0, 160, id);
            return true;
        }
        // Packs keep their own column: the place counts among the other items.
        var order = World.Objects.Values.Where(x => x.Container == container && x.Id != id
            && x.Props.GetValueOrDefault(ItemsCapacity) == 0).OrderBy(x => x.Place).ToList();
        order.Insert(Math.Clamp(placement, 0, order.Count), o);
        if (o.Container == 0 && o.Wielder == 0) World.FreeBurden -= o.Props.GetValueOrDefault(Burden);   // picked up
        o.Container = container;
        o.Wielder = 0;
        for (int i = 0; i < order.Count; i++) order[i].Place = i;
        return true;
    }

    /// <summary>Joins a stack into another of its kind, up to the most a stack holds.</summary>
    public bool MergeStack(uint from, uint into)
    {
        if (!World.Objects.TryGetValue(from, out var a) || !World.Objects.TryGetValue(into, out var b) || a.Name != b.Name)
            return false;
        long room = Math.Max(0, b.Props.GetValueOrDefault(MaxStackSize, 1) - b.Props.GetValueOrDefault(StackSize, 1));
        long moved = Math.Min(room, a.Props.GetValueOrDefault(StackSize, 1));
        b.Props[StackSize] = b.Props.GetValueOrDefault(StackSize, 1) + moved;
        if (moved >= a.Props.GetValueOrDefault(StackSize, 1)) DeleteObject(from);
        else a.Props[StackSize] = a.Props.GetValueOrDefault(StackSize, 1) - moved;
        return true;
    }

    // ------------------------------------------------------------- selection

    public uint GetSelectedId() => World.SelectedId;

    public uint GetPreviousSelectedId() => World.PreviousSelectedId;

    public uint OpenContainerId => World.OpenContainer;

    // ------------------------------------------------------------- split, give and refusals

    public int RefusalSeq => _refusalSeq;

    public bool TryGetLastRefusal(out uint error, out uint eventType, out uint objectId)
    {
        (error, eventType, objectId) = _lastRefusal;
        return _refusalSeq != 0;
    }

    private void Refuse(uint error, uint eventType, uint objectId)
    {
        _lastRefusal = (error, eventType, objectId);
        _refusalSeq++;
    }

    /// <summary>Moves n of a stack into a container as a new stack.</summary>
    public bool SplitStack(uint id, uint into, int n)
    {
        if (!World.Objects.TryGetValue(id, out var o) || !o.Props.TryGetValue(StackSize, out long stack) || n < 1 || n >= stack)
            return false;
        o.Props[StackSize] = stack - n;
        uint newId = World.Objects.Keys.Max() + 1;
        World.Objects[newId] = new WorldObject { Id = newId, Name = o.Name, Container = into, Bitfield = o.Bitfield,
            Props = new Dictionary<uint, long>(o.Props) { [StackSize] = n } };
        ObjectCreated?.Invoke(newId);
        return true;
    }

    /// <summary>Gives n of a stack (0 = all of it) to a creature; one that refuses raises a refusal.</summary>
    public bool GiveObject(uint id, uint to, int n)
    {
        if (!World.Objects.TryGetValue(id, out var o) || !World.Objects.TryGetValue(to, out var target)) return false;
        if (target.Refuses)
        {
            Refuse(ErrorRefused, 0, id);
            return true;
        }
        long stack = o.Props.GetValueOrDefault(StackSize, 1);
        if (n == 0 || n >= stack)
            DeleteObject(id);
        else
            o.Props[StackSize] = stack - n;
        return true;
    }

    // ------------------------------------------------------------- vendor

    /// <summary>How much more burden the player can carry.</summary>
    public long FreeBurden() => World.FreeBurden;

    public bool TryGetVendor(out VendorInfo info)
    {
        info = new VendorInfo { VendorId = World.VendorId, TradingAvailable = true, Currency = World.Currency,
            Funds = World.Player?.Props.GetValueOrDefault(CoinValue) ?? 0 };
        return World.VendorId != 0;
    }

    public IReadOnlyList<VendorItem> GetVendorItems() => World.VendorStock;

    /// <summary>Buys n of a row: the coins go (the rest from the server's vendor bank where it is on), the items
    /// arrive in the main pack and use free burden; 0 when refused at once.</summary>
    public uint BuyFromVendor(uint vendorId, uint itemId, int n)
    {
        var item = World.VendorStock.FirstOrDefault(i => i.ObjectId == itemId);
        var player = World.Player;
        uint request = (uint)++_tradeRequest;
        if (vendorId != World.VendorId || item == null || player == null || n < 1)
            return 0;
        long cost = item.Price * n, funds = player.Props.GetValueOrDefault(CoinValue);
        long bank = (bool?)World.Server?["vendorBank"] == true ? (long?)World.Server!["vendorBankPyreals"] ?? 0 : 0;
        if (cost > funds + bank)
        {
            _trade = new VendorTradeStatus { RequestId = request, State = VendorTradeState.RejectedLocally, Message = "You haven't enough coin." };
            return 0;
        }
        player.Props[CoinValue] = Math.Max(0, funds - cost);
        if (cost > funds) World.Server!["vendorBankPyreals"] = bank - (cost - funds);
        World.FreeBurden -= (long)item.Burden * n;
        uint newId = World.Objects.Keys.Max() + 1;
        World.Objects[newId] = new WorldObject { Id = newId, Name = item.Name, Container = player.Id,
            Props = { [StackSize] = n, [MaxStackSize] = item.StackSize, [Burden] = (long)item.Burden * n } };
        ObjectCreated?.Invoke(newId);
        _trade = new VendorTradeStatus { RequestId = request, State = VendorTradeState.Completed, Result = VendorTradeResult.Success, Estimate = cost };
        return request;
    }

    public bool TryGetTradeStatus(out VendorTradeStatus status)
    {
        status = _trade ?? default;
        return _trade.HasValue;
    }

    // ------------------------------------------------------------- using things

    public int BusyCount => World.BusyCount;

    public bool Animating => World.Animating;

    public int CombatMode => World.CombatMode;

    /// <summary>Drops the client's count of queued work.</summary>
    public bool ClearBusyCount()
    {
        World.BusyCount = 0;
        return true;
    }

    /// <summary>Counts the player's actions that settled; each use settles at once here.</summary>
    public int UseDoneSeq => _useDoneSeq;

    /// <summary>Uses an object: a portal takes the player to its destination, one that fits a slot is wielded, anything else is used.</summary>
    public bool UseObject(uint id)
    {
        if (!World.Objects.TryGetValue(id, out var o) || World.Player is not { } player) return false;
        if (o.DestCell != 0)
        {
            _portal = o;
            _portalFrames = PortalFrames;
            _running = false;
            World.Portaling = true;
            Output?.Invoke($"[game] you go through the {o.Name}");
        }
        else if (o.Props.GetValueOrDefault(9u) != 0)   // valid locations: it is worn or wielded
        {
            o.Wielder = player.Id;
            o.Container = 0;
            Output?.Invoke($"[game] you wield the {o.Name}");
        }
        else
            Output?.Invoke($"[game] you use the {o.Name}");
        _useDoneSeq++;
        return true;
    }

    public bool UseObjectOn(uint id, uint target)
    {
        if (!World.Objects.TryGetValue(id, out var o) || !World.Objects.TryGetValue(target, out var t)) return false;
        Output?.Invoke($"[game] you use the {o.Name} on {(target == World.PlayerId ? "yourself" : t.Name)}");
        _useDoneSeq++;
        return true;
    }

    public bool SetCombatMode(int mode)
    {
        World.CombatMode = mode;
        return true;
    }

    public IReadOnlyList<WorldSpell> KnownSpells() => World.Spells;

    public bool CastSpell(uint target, uint spellId)
    {
        var spell = World.Spells.FirstOrDefault(s => s.Id == spellId);
        if (spell == null || !World.Objects.TryGetValue(target, out var t)) return false;
        Output?.Invoke($"[game] you cast {spell.Name} on {(target == World.PlayerId ? "yourself" : t.Name)}");
        _useDoneSeq++;
        return true;
    }

    // ------------------------------------------------------------- key binds

    /// <summary>Binds a key to a command line; the client runs it when the key is pressed.</summary>
    public void BindKey(string key, string command) => _binds[key] = command;

    public bool UnbindKey(string key) => _binds.Remove(key);

    /// <summary>The key is pressed: its bound command runs; false when none is bound.</summary>
    public bool PressKey(string key) => _binds.TryGetValue(key, out var command) && RunCommand(command);
}
