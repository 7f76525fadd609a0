/*
 * Wires one chat command and several host windows to the plug-in's helpers. The constructor builds
 * the corpse watch, quantity controller, slot session and slot use, then subscribes them to host
 * events. Stop removes those subscriptions, windows and key bindings. Each host frame, OnFrame
 * refreshes the Day/Night reading, ticks the corpse watch and the quantity controller, resets
 * per-character state when the player id changes, and flushes queued replies. OnCommand sends each
 * parsed /rdef verb to its helper and flushes the reply at once, so command answers don't wait for
 * the next frame.
 */
using EvriTro.Plugin.LordeMex.Clock;
using EvriTro.Plugin.LordeMex.Corpses;
using EvriTro.Plugin.LordeMex.Model;
using EvriTro.Plugin.LordeMex.Quantity;
using EvriTro.Plugin.LordeMex.ShortcutBar;
using EvriTro.Plugin.LordeMex.Ui;
using EvriTro.Plugin.LordeMex.Use;
using EvriTro.Plugin.LordeMex.Views;
using ImGuiNET;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.LordeMex;

/// <summary>The running plug-in: the /rdef command, and the windows it shows.</summary>
internal sealed class LordeMexPlugin
{
    private readonly EvriTroHost _host;
    private readonly CommandReply _reply;
    private readonly DayNightWindow _dayNight;
    /// <summary>
    /// Rebuilt every frame in OnFrame and read by the Day/Night draw callback; it stays NotReady
    /// until a frame finds a usable clock.
    /// </summary>
    private DayNightView _clock = DayNightView.NotReady;
    private readonly CorpseWatch _corpses;
    private readonly CorpsesWindow _corpsesWindow;
    private readonly QuantityController _qty = new();
    private readonly HostQtyWorld _qtyWorld;
    private readonly QuantityPanel _qtyPanel = new();
    /// <summary>
    /// The last player id seen by OnFrame. A change, including to or from 0, resets the quantity
    /// and use state that belonged to the old character.
    /// </summary>
    private uint _playerId;
    private readonly DefSession _session;
    private readonly SlotEditor _editor;
    private readonly SlotUse _use;

    public const string SettingsTitle = "LordeMex Settings";

    public LordeMexPlugin(EvriTroHost host)
    {
        _host = host;
        // Replies go to chat and the log with this prefix. OnFrame and OnCommand both call Flush
        // at their end.
        _reply = new CommandReply("[LordeMex]", host.WriteChat, host.Log);
        _dayNight = new DayNightWindow(host);
        _corpses = new CorpseWatch(host, host.PluginFolder("LordeMex"));
        // The first callback selects a row's object in the game only when it has a live id, since
        // 0 means none. The second drops the row's saved record from the book.
        _corpsesWindow = new CorpsesWindow(host, row =>
        {
            if (row.ObjectId != 0) host.SelectObject(row.ObjectId);
        }, row =>
        {
            if (row.Record != null) _corpses.Book.Forget(row.Record);
        });
        _qtyWorld = new HostQtyWorld(host);
        // Read once here so that the first frame sees no change of player and does not reset the
        // new controllers.
        _playerId = host.GetPlayerId();
        _qty.Report = (ok, text) => _reply.Say(ok, text);
        // The quantity panel stays registered for the plug-in's whole run; DrawQuantity draws
        // nothing while there is no view.
        host.AddWindow(QuantityPanel.Title, DrawQuantity);
        // SpellTable is static and reads spells through this host until Stop sets it back to null.
        SpellTable.Host = host;
        // The session's constructor binds every key saved in slots.json, so the session must exist
        // before Stop can unbind those keys.
        _session = new DefSession(host, _reply, host.PluginFolder("LordeMex"));
        _editor = new SlotEditor(_session);
        _use = new SlotUse(new HostDefWorld(host), _session) { Log = host.Log };
        host.RegisterCommand(DefCommandParser.Root, OnCommand);
        host.Frame += OnFrame;
        host.ChatText += _corpses.OnChat;
        host.PlayerDied += _corpses.OnDied;
        host.ObjectCreated += _corpses.OnCreated;
        host.ObjectDeleted += _corpses.OnDeleted;
        host.ContainerOpened += _corpses.OnOpened;
    }

    /// <summary>
    /// Undoes every subscription the constructor made. It removes all four windows whether or not
    /// they are shown.
    /// </summary>
    public void Stop()
    {
        _host.UnregisterCommand(DefCommandParser.Root);
        _host.Frame -= OnFrame;
        _host.ChatText -= _corpses.OnChat;
        _host.PlayerDied -= _corpses.OnDied;
        _host.ObjectCreated -= _corpses.OnCreated;
        _host.ObjectDeleted -= _corpses.OnDeleted;
        _host.ContainerOpened -= _corpses.OnOpened;
        _host.RemoveWindow(DayNightWindow.Title);
        _host.RemoveWindow(CorpsesWindow.Title);
        _host.RemoveWindow(QuantityPanel.Title);
        _host.RemoveWindow(SettingsTitle);
        // Unbinds each saved key in the host only; the keys stay in the session's data and in
        // slots.json.
        foreach (var key in _session.Data.Keys.Keys) _host.UnbindKey(key);
        SpellTable.Host = null;
    }

    private void OnFrame()
    {
        long nowMs = Environment.TickCount64;
        // The clock counts only when a player is in the world, the double at the clock address can
        // be read, and DerethClock accepts it. Otherwise NotReady is shown rather than an old
        // time.
        _clock = _host.GetPlayerId() != 0 && _host.TryReadDouble(DerethClock.ClockAddress, out double raw) && DerethClock.IsUsable(raw)
            ? new DayNightView(true, DerethClock.At(raw), nowMs)
            : DayNightView.NotReady;
        _corpses.Tick();
        // A change of character, or a logout to 0, clears the quantity and slot-use state before
        // they are ticked again this frame.
        if (_host.GetPlayerId() != _playerId)
        {
            _playerId = _host.GetPlayerId();
            _qty.Reset();
            _use.Reset();
        }
        _qty.Tick(_qtyWorld);
        _use.Observe();
        _reply.Flush();
    }

    private void OnCommand(string rest)
    {
        var c = DefCommandParser.Parse(rest);
        switch (c.Verb)
        {
            case DefVerb.DayNight:
                // Toggle returns true when the window is now shown. The draw callback removes its
                // own window on any frame where Draw returns false.
                _reply.Ok(Toggle(DayNightWindow.Title, () =>
                {
                    if (!_dayNight.Draw(_clock, Environment.TickCount64)) _host.RemoveWindow(DayNightWindow.Title);
                }) ? "Day/Night shown." : "Day/Night hidden.");
                break;
            case DefVerb.Corpses:
                _reply.Ok(Toggle(CorpsesWindow.Title, () => _corpsesWindow.Draw(_corpses.View()))
                    ? "Corpses shown." : "Corpses hidden.");
                break;
            case DefVerb.Quantity:
                _qty.SetBox(_qtyWorld, c.Amount);
                break;
            case DefVerb.Split:
                _qty.Split(_qtyWorld, c.Amount, c.Text);
                break;
            case DefVerb.Give:
                _qty.Give(_qtyWorld, c.Amount);
                break;
            case DefVerb.Buy:
                _qty.Buy(_qtyWorld, c.Amount, c.Text);
                break;
            case DefVerb.Use:
                // The parser puts a name in Text and a lone slot number in Slot with Text left
                // empty, so an empty Text means use by number.
                var (ok, text) = c.Text.Length > 0 ? _use.Use(c.Text) : _use.Use(c.Slot);
                _reply.Say(ok, text);
                break;
            case DefVerb.Set:
                _reply.Ok(_session.SetFromSelected(c.Slot));
                break;
            case DefVerb.Clear:
                _reply.Ok(_session.ClearSlot(c.Slot));
                break;
            case DefVerb.Slots:
                _reply.Ok(_session.SetSlotCount(c.Slot));
                break;
            case DefVerb.Spell:
                _reply.Ok(_session.SetSpell(c.Slot, c.Text));
                break;
            case DefVerb.Bind:
                _reply.Ok(_session.BindKey(c.Slot, c.Text));
                break;
            case DefVerb.Unbind:
                _reply.Ok(_session.UnbindKey(c.Slot));
                break;
            case DefVerb.Settings:
                _reply.Ok(Toggle(SettingsTitle, DrawSettings) ? "Settings shown." : "Settings hidden.");
                break;
            case DefVerb.Help:
                _reply.Ok("/rdef words:\n" + string.Join("\n", DefCommandParser.Words.Select(w => w.Usage)));
                break;
            default:
                // Covers DefVerb.Error and unknown words; the parser has already written the usage
                // or error text into c.Error.
                _reply.Fail(c.Error);
                break;
        }
        _reply.Flush();
    }

    /// <summary>The settings window; its Hotkeys tab is the slot editor.</summary>
    private void DrawSettings()
    {
        // FirstUseEver places and sizes the window only the first time, so the user's own
        // placement is kept afterward.
        ImGui.SetNextWindowPos(new System.Numerics.Vector2(40f, 140f), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowSize(new System.Numerics.Vector2(560f, 520f), ImGuiCond.FirstUseEver);
        // ImGui needs End after every Begin, even when Begin returns false, so End is called
        // outside this condition. EndTabBar is called only when BeginTabBar succeeded.
        if (ImGui.Begin(SettingsTitle) && ImGui.BeginTabBar("##settings"))
        {
            if (ImGui.BeginTabItem("Hotkeys"))
            {
                // Icons are looked up only when the host gives textures; otherwise a null lookup
                // is passed and the editor draws without icons.
                _editor.Draw(new UiWindow(_session.IconsAvailable ? (kind, id) => _host.IconTexture((int)kind, id) : null), _session.Items());
                ImGui.EndTabItem();
            }
            ImGui.EndTabBar();
        }
        ImGui.End();
    }

    /// <summary>The quantity panel, while a stack or a vendor's item is selected.</summary>
    private void DrawQuantity()
    {
        // Without a view (no stack or vendor item selected) the panel draws nothing for this
        // frame.
        if (_qty.View(_qtyWorld) is not { } view) return;
        // Panel clicks run the same controller calls as the typed verbs. Split passes the target
        // pack's label as the pack text, and picking a pack sets the controller's Into.
        _qtyPanel.Draw(view, _qty.Value, _qty.StatusAt(_qtyWorld.NowMs), click =>
        {
            switch (click)
            {
                case QtyClick.Split: _qty.Split(_qtyWorld, null, view.Target?.Label ?? ""); break;
                case QtyClick.Give: _qty.Give(_qtyWorld, null); break;
                case QtyClick.Buy: _qty.Buy(_qtyWorld, null, null); break;
            }
        }, pack => _qty.Into = pack.Id);
    }

    /// <summary>Shows the window if hidden, else hides it; true when now shown.</summary>
    private bool Toggle(string title, Action draw)
    {
        // True means the window is now shown.
        if (_host.HasWindow(title))
        {
            _host.RemoveWindow(title);
            return false;
        }
        _host.AddWindow(title, draw);
        return true;
    }
}
