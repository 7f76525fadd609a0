using System.Text.Json.Nodes;

namespace EvriTro.Plugin.BelleRen.Transport;

/// <summary>
/// The other clients heard from: the latest status of each node with when it came, written out as
/// the clients block the Characters window reads.
/// </summary>
internal sealed class Peers
{
    public const string Version = "0.2.0";

    private sealed record Peer(NodeIdentity Who, int Pid, string StatusJson, long AtMs);

    private readonly Dictionary<string, Peer> _peers = new();

    public void Note(WireMessage m, long nowMs)
    {
        if (m.Type == "status" && m.Identity != null && m.NodeId.Length > 0)
            _peers[m.NodeId] = new Peer(m.Identity, m.Pid, m.StatusJson, nowMs);
    }

    /// <summary>The node a character's client runs on (the one heard from last, after a restart), or null.</summary>
    public string? NodeOf(string character)
        => _peers.Where(p => p.Value.Who.Char.Equals(character, StringComparison.OrdinalIgnoreCase)).MaxBy(p => p.Value.AtMs).Key;

    /// <summary>The clients block; offline says why BelleRen can't reach the others ("" while it can).</summary>
    public string Block(string myName, string myWorld, long nowMs, string offline)
    {
        var clients = new JsonArray();
        foreach (var (node, p) in _peers)
        {
            var client = new JsonObject
            {
                ["node"] = node,
                ["pid"] = p.Pid,
                ["char"] = p.Who.Char,
                ["world"] = p.Who.World,
                ["login"] = p.StatusJson.Length > 0,
                ["tags"] = new JsonArray(),
                ["age"] = nowMs - p.AtMs,
            };
            if (p.StatusJson.Length > 0) client["status"] = JsonNode.Parse(p.StatusJson);
            clients.Add(client);
        }
        return new JsonObject
        {
            ["online"] = offline.Length == 0,
            ["offline"] = offline,
            ["version"] = Version,
            ["char"] = myName,
            ["world"] = myWorld,
            ["clients"] = clients,
        }.ToJsonString();
    }
}
