using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.EvriRia;

/// <summary>
/// Session stats: feeds the host's events to the tracker and exports the snapshot and the reset
/// as the "EvriRia.Stats" table.
/// </summary>
internal sealed class EvriRiaPlugin
{
    private readonly EvriTroHost _host;
    private readonly SessionStatsTracker _tracker;
    private readonly DalvizoAiSessionClient _hub = new();

    public EvriRiaPlugin(EvriTroHost host)
    {
        _host = host;
        _tracker = new SessionStatsTracker(host, "[" + DalvizoPluginInfo.Name + "]", host.PluginFolder(DalvizoPluginInfo.Name));
        host.Frame += _tracker.Tick;
        host.ChatText += _tracker.OnChatWindowText;
        host.KillNotice += _tracker.OnKillNotification;
        host.ObjectCreated += _tracker.OnCreateObject;
        host.ObjectDeleted += _tracker.OnDeleteObject;
        StatsInterface.Register(host);
    }

    public void Stop()
    {
        StatsInterface.Release(_host);
        _host.Frame -= _tracker.Tick;
        _host.ChatText -= _tracker.OnChatWindowText;
        _host.KillNotice -= _tracker.OnKillNotification;
        _host.ObjectCreated -= _tracker.OnCreateObject;
        _host.ObjectDeleted -= _tracker.OnDeleteObject;
        _tracker.Shutdown();
        _hub.Reset();
    }

    /// <summary>The session now as one JSON line: the hub's figures when it is loaded, else our own.</summary>
    public string StatsJson()
    {
        if (!_tracker.Active)
            return TrackerSnapshot.Empty;
        var view = _hub.TryReadStats(_host, Environment.TickCount64, out var s, out var more)
            ? TrackerSnapshot.FromDalvizoAi(s, more, _tracker.View)
            : _tracker.View;
        return TrackerSnapshot.Build(view, DateTime.UtcNow);
    }

    public void ResetSession()
    {
        _tracker.RequestReset();
        _hub.TryResetSession(_host, Environment.TickCount64);
    }
}
