using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.ShortcutBar;

/// <summary>What the shortcut bar asks of the plugin.</summary>
internal interface IBarActions
{
    void Use(int number);
    void SetFromSelected(int number);
    void Clear(int number);
    /// <summary>
    /// A signed change to the slot count, not a new count.
    /// </summary>
    void ChangeSlotCount(int delta);
    void SetSpell(int number, uint spellId);
    void DropItem(int number, uint objectId);
    void KeysChanged(); // keep the host binds in step with the configured keys
    void ShowWeapons();
    void ShowSettings();
    void Hide();
    void AddBar();
    void RemoveBar(int number);
    /// <summary>
    /// message is an out value filled alongside the result, for showing to the player.
    /// </summary>
    DalvizoKeyCheck CheckKey(BarSlot slot, string key, out string message);
    bool BindKey(BarSlot slot, string key, out string message);
    bool UnbindKey(BarSlot slot, string key, out string message);
}

