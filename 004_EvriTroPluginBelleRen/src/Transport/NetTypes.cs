namespace EvriTro.Plugin.BelleRen.Transport;

/// <summary>Who a message is for: every peer, or the one node its Id names.</summary>
public enum NetTarget { All, Node }

/// <summary>Who sent a message: the node and its character.</summary>
public sealed class NodeIdentity
{
    public string Node = "";
    public string Char = "";
    public string World = "";
}
