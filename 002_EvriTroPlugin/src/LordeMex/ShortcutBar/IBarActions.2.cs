using EvriTro.Plugin.LordeMex.Items;
using EvriTro.Plugin.LordeMex.Use;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex.ShortcutBar;

/// <summary>The bar's one-way doors: it acts, it doesn't ask. The overlay binds these to the
/// plugin's real paths.</summary>
internal interface IBarActions
{
    void Use(int number);
    void SetFromSelected(int number);
    void Clear(int number);
    void ChangeSlotCount(int delta);
    void SetSpell(int number, uint spellId);
    void DropItem(int number, uint objectId);
    void KeysChanged();                                // keep the host binds in step with the configured keys
    void ShowWeapons();
    void ShowSettings();
    void Hide();
    DalvizoKeyCheck CheckKey(BarSlot slot, string key, out string message);
    bool BindKey(BarSlot slot, string key, out string message);
    bool UnbindKey(BarSlot slot, string key, out string message);
}
