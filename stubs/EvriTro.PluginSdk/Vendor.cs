// Stand-in for the game client's SDK: the vendor trade types the host answers with.
namespace EvriTro.PluginSdk;

/// <summary>The open vendor, and the player's funds in its currency.</summary>
public struct VendorInfo
{
    public uint VendorId;
    public bool TradingAvailable;
    public bool TradeInFlight;
    public string Currency;
    public long Funds;
}

/// <summary>One row of the vendor's stock.</summary>
public sealed class VendorItem
{
    public uint ObjectId;
    public string Name = "";
    /// <summary>How many of it stack together.</summary>
    public int StackSize = 1;
    public long Price;
    public int Burden;
}

public enum VendorTradeState { Pending, RejectedLocally, Completed }

public enum VendorTradeResult { None, Success, Timeout, Refused }

public struct VendorTradeStatus
{
    public uint RequestId;
    public VendorTradeState State;
    public VendorTradeResult Result;
    public long Estimate;
    public string? Message;
}
