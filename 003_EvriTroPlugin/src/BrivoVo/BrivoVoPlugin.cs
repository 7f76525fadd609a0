/*
 * Wires the sorter into the host. The constructor builds the sort controller over the plug-in's
 * folder, the sort panel and a chat reply, then subscribes to Frame and registers /rsort. Each
 * frame ticks the sort and flushes the queued replies. The command shows or hides the window, or
 * starts emptying a pack. Stop undoes the subscription, the command and the window.
 */
using System.Numerics;
using ImGuiNET;
using EvriTro.Plugin.BrivoVo.Sorting;
using EvriTro.Plugin.BrivoVo.Ui;
using EvriTro.Plugin.BrivoVo.Views;
using EvriTro.Plugin.Shared;
using EvriTro.PluginSdk;

namespace EvriTro.Plugin.BrivoVo;

/// <summary>The running plug-in: the sort each frame, its window with the Sort tab, and /rsort.</summary>
internal sealed class BrivoVoPlugin
{
    public const string Title = "BrivoVo";
    public const string Word = "rsort";

    private readonly EvriTroHost _host;
    private readonly SortController _sort;
    private readonly SortPanel _panel;
    private readonly CommandReply _reply;
    private readonly UiWindow _ui = new();

    public BrivoVoPlugin(EvriTroHost host)
    {
        _host = host;
        // Replies carry the [BrivoVo] prefix and go to chat and to the host log; they are queued
        // until Flush.
        _reply = new CommandReply("[BrivoVo]", host.WriteChat, host.Log);
        _sort = new SortController(host, host.PluginFolder(Title));
        // The panel saves through the controller. Selecting in game always reports success,
        // because the result of SelectObject is not looked at.
        _panel = new SortPanel(_sort, _sort.Save)
        {
            Character = () => _sort.Character,
            CanSelect = () => true,
            SelectInGame = id =>
            {
                host.SelectObject(id);
                return true;
            },
        };
        host.Frame += OnFrame;
        host.RegisterCommand(Word, OnCommand);
    }

    public void Stop()
    {
        _host.Frame -= OnFrame;
        _host.UnregisterCommand(Word);
        _host.RemoveWindow(Title);
    }

    private void OnFrame()
    {
        _sort.Tick();
        _reply.Flush();
    }

    /// <summary>/rsort alone shows or hides the window; /rsort unpack n empties side pack n.</summary>
    private void OnCommand(string rest)
    {
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            // The same bare command both opens and closes the window, and HasWindow decides which.
            // Draw runs as the window's callback.
            if (_host.HasWindow(Title)) _host.RemoveWindow(Title);
            else _host.AddWindow(Title, Draw);
        }
        else if (words[0].Equals("unpack", StringComparison.OrdinalIgnoreCase))
        {
            // n must be between 1 and the planner's pack count. Before the planner has a view the
            // count is 0, so every n is refused. With 3 packs, "unpack 2" starts and "unpack 4"
            // prints the usage.
            if (words.Length == 2 && int.TryParse(words[1], out int n) && n >= 1 && n <= (_sort.Planner.View?.Packs.Count ?? 0))
            {
                _sort.StartUnpack(n);
                _reply.Ok($"Emptying pack {n} into the main pack; auto-sort is off.");
            }
            else
                _reply.Fail("usage: /rsort unpack <n> — empty side pack n into the main pack");
        }
        else
            _reply.Fail($"unknown word '{words[0]}' — /rsort alone shows the window, /rsort unpack <n> empties a pack");
        // Flushed here as well, so the reply shows at once rather than on the next frame.
        _reply.Flush();
    }

    private void Draw()
    {
        ImGui.SetNextWindowPos(new Vector2(700f, 20f), ImGuiCond.FirstUseEver);
        ImGui.SetNextWindowSize(new Vector2(520f, 600f), ImGuiCond.FirstUseEver);
        // ImGui needs End whether or not Begin returned true, but EndTabBar only after BeginTabBar
        // succeeded.
        if (ImGui.Begin(Title) && ImGui.BeginTabBar("##brivovo"))
        {
            if (ImGui.BeginTabItem("Sort"))
            {
                _panel.Draw(_ui);
                ImGui.EndTabItem();
            }
            ImGui.EndTabBar();
        }
        ImGui.End();
    }
}
