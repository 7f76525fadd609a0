/*
 * Keeps the bar's slots and key bindings in one saved object. It is loaded from slots.json once,
 * padded to SlotsMax slots with the count clamped, and then every saved key is bound in the host.
 * Each mutator checks the slot against the current count, rewrites the whole file, and returns the
 * reply text shown to the user. Keys maps a key name to a command string, either "/rdef use n" or
 * a use-by-name command, so finding and moving a slot's key means comparing command text.
 */
using System.Text.Json;
using EvriTro.Plugin.LordeMex.Items;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.Model;

/// <summary>
/// The bar's slots and keys as the editor and the commands change them: each change is saved to
/// slots.json in the plug-in's folder, and the keys are kept bound in the host.
/// </summary>
internal sealed class DefSession
{
    /// <summary>
    /// Saved, DefSettings and DefData hold public fields rather than properties, which
    /// System.Text.Json skips without IncludeFields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };

    private readonly EvriTroHost _host;
    private readonly CommandReply _reply;
    private readonly string _file;

    private sealed class Saved
    {
        public DefSettings Settings = new();
        public DefData Data = new();
    }

    private readonly Saved _saved;

    public DefSession(EvriTroHost host, CommandReply reply, string folder)
    {
        _host = host;
        _reply = reply;
        _file = Path.Combine(folder, "slots.json");
        try
        {
            // A missing file, or a file holding JSON null, gives defaults. A read or parse failure
            // is logged and also gives defaults.
            _saved = File.Exists(_file) ? JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file), Json) ?? new() : new();
        }
        catch (Exception ex)
        {
            host.Log($"[LordeMex] slots.json not read: {ex.Message}");
            _saved = new();
        }
        while (Data.Slots.Count < ExtraBar.SlotsMax) Data.Slots.Add(new DefSlot());
        Settings.SlotCount = Math.Clamp(Settings.SlotCount, ExtraBar.SlotsMin, ExtraBar.SlotsMax);
        foreach (var (key, command) in Data.Keys) host.BindKey(key, command);
    }

    public DefSettings Settings => _saved.Settings;
    public DefData Data => _saved.Data;

    /// <summary>Whether the client gives item and spell icons.</summary>
    public bool IconsAvailable => _host.HasIconTextures;

    /// <summary>
    /// Rewrites the whole saved state. A failure is only logged, and the in-memory change stays in
    /// effect.
    /// </summary>
    private void Save()
    {
        try
        {
            File.WriteAllText(_file, JsonSerializer.Serialize(_saved, Json));
        }
        catch (Exception ex)
        {
            _host.Log($"[LordeMex] slots.json not saved: {ex.Message}");
        }
    }

    public void SetStatus(string text) => _reply.Ok(text, quiet: true);

    public uint SelectedId() => _host.GetSelectedId();

    public IReadOnlyList<CarriedItem> Items() => CarriedItem.All(_host);

    public CarriedItem? FindById(uint id) => Items().FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// Checked against SlotCount, not the list length, so slots above the count keep their contents
    /// but can't be changed.
    /// </summary>
    private bool Valid(int n) => n >= 1 && n <= Settings.SlotCount;

    private string NoSuchSlot(int n) => $"There is no slot {n}: the bar has {Settings.SlotCount} (/rdef slots <n>).";

    public string SetFromSelected(int n)
    {
        uint id = SelectedId();
        if (id == 0) return "Nothing is selected: select an item in your pack first.";
        return FindById(id) is { } item ? SetSlot(n, item) : "The selected thing is not in your pack.";
    }

    public string SetSlot(int n, CarriedItem item)
    {
        if (!Valid(n)) return NoSuchSlot(n);
        // Only the item's full name is stored, not its id.
        Data.Slots[n - 1] = new DefSlot { Item = new ItemRef { FullName = item.FullName } };
        Save();
        return $"Slot {n}: {item.FullName}.";
    }

    public string SetSpell(int n, string name)
    {
        if (!Valid(n)) return NoSuchSlot(n);
        if (!SpellTable.TryFind(name, out var spell)) return $"You don't know a spell called '{name}'.";
        Data.Slots[n - 1] = new DefSlot { IsSpell = true, SpellId = spell.Id };
        Save();
        return $"Slot {n}: {spell.Name}.";
    }

    public string ClearSlot(int n)
    {
        if (!Valid(n)) return NoSuchSlot(n);
        Data.Slots[n - 1] = new DefSlot();
        Save();
        return $"Slot {n} is empty.";
    }

    public string SetSlotCount(int n)
    {
        // Out-of-range counts are clamped rather than refused, so a count above SlotsMax becomes
        // SlotsMax.
        Settings.SlotCount = Math.Clamp(n, ExtraBar.SlotsMin, ExtraBar.SlotsMax);
        Save();
        return $"The bar has {Settings.SlotCount} slots.";
    }

    /// <summary>Swaps two slots; a key bound to a slot's number moves with the slot.</summary>
    public bool SwapSlots(int a, int b)
    {
        // The dictionary is copied with ToList because Bind writes to it inside the loop. For
        // example, with F1 bound to use 2 and F2 to use 5, SwapSlots(2, 5) leaves F1 running use 5
        // and F2 running use 2. Keys bound by name don't change.
        if (!Valid(a) || !Valid(b) || a == b) return false;
        (Data.Slots[a - 1], Data.Slots[b - 1]) = (Data.Slots[b - 1], Data.Slots[a - 1]);
        string ca = DefCommandParser.UseCommand(a), cb = DefCommandParser.UseCommand(b);
        foreach (var key in Data.Keys.Keys.ToList())
            if (Data.Keys[key] == ca || Data.Keys[key] == cb) Bind(key, Data.Keys[key] == ca ? cb : ca);
        Save();
        return true;
    }

    public void SetSlotMode(int n, UseMode mode)
    {
        if (!Valid(n)) return;
        Data.Slots[n - 1].Mode = mode;
        Save();
    }

    private static string ByName(DefSlot slot) => $"/{DefCommandParser.Root} use {slot.Item?.FullName}";

    /// <summary>
    /// Bounds are checked against the list, not SlotCount, so keys of slots above the current count
    /// are still found. The first match in dictionary order wins.
    /// </summary>
    public string? KeyOfSlot(int n)
    {
        if (n < 1 || n > Data.Slots.Count) return null;
        var slot = Data.Slots[n - 1];
        foreach (var (key, command) in Data.Keys)
            if (command == DefCommandParser.UseCommand(n) || (slot.Item != null && command == ByName(slot)))
                return key;
        return null;
    }

    private void Bind(string key, string command)
    {
        // The dictionary ignores case, so binding "f9" replaces an existing "F9" rather than
        // adding a second entry.
        Data.Keys[key] = command;
        _host.BindKey(key, command);
    }

    /// <summary>Binds a key to the slot's number, or to its item's name (whichever slot holds it).</summary>
    public string BindKey(int n, string key, bool byName = false)
    {
        key = key.Trim();
        if (!Valid(n)) return NoSuchSlot(n);
        if (key.Length == 0) return "Type the key first: F9, Ctrl+1, Alt+Shift+Num3.";
        var slot = Data.Slots[n - 1];
        if (byName && slot.Item == null) return $"Slot {n} holds no item to bind by name.";
        // Keeps at most one key found for the slot: a different old key is unbound first, and the
        // same key in any case is simply rebound.
        if (KeyOfSlot(n) is { } old && !old.Equals(key, StringComparison.OrdinalIgnoreCase)) UnbindKey(n);
        Bind(key, byName ? ByName(slot) : DefCommandParser.UseCommand(n));
        Save();
        return $"{key} now runs {Data.Keys[key]}.";
    }

    public string UnbindKey(int n)
    {
        // Only the first key KeyOfSlot finds is removed.
        if (KeyOfSlot(n) is not { } key) return $"Slot {n} has no key.";
        Data.Keys.Remove(key);
        _host.UnbindKey(key);
        Save();
        return $"{key} is unbound.";
    }
}
