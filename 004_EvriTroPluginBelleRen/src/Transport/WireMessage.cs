/*
 * A mutable message that holds the fields any message type may carry; fields left unset keep their
 * defaults, with strings empty and Target set to NetTarget.All.
 */
namespace EvriTro.Plugin.BelleRen.Transport;

/// <summary>
/// One wire message exchanged between peers.
/// </summary>
public sealed class WireMessage
{
    public int Proto;
    public int Pid;
    public NodeIdentity? Identity;
    public int DelayMs;
    public bool Ok;
    public long Ts;
    public string Type = "";
    public string NodeId = "";
    public string StatusJson = "";
    public string Id = "";
    public NetTarget Target = NetTarget.All;
    public string Text = "";
    public string Channel = "";
}
