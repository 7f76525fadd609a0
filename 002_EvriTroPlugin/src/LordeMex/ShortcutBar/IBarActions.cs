using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.ShortcutBar;

/// <summary>How a slot's count is coloured.</summary>
internal enum CountTone
{
    /// <summary>
    /// Plain is the zero value and so the default tone.
    /// </summary>
    Plain,
    InHand,
    Missing,
}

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
    void KeysChanged();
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

/// <summary>What a quantity click does.</summary>
internal enum QtyClick
{
    Split,
    Give,
    Buy,
}
