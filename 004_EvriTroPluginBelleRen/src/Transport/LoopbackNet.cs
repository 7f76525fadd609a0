using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace EvriTro.Plugin.BelleRen.Transport;

/// <summary>
/// WireMessages between the BelleRen clients of one machine: UDP on the loopback only. Each client
/// binds the first free port of a small range and sends to the others in it.
/// </summary>
internal sealed class LoopbackNet : IDisposable
{
    /// <summary>The environment variable that moves the range's first port.</summary>
    public const string PortSetting = "BELLEREN_PORT";
    public const int DefaultPort = 47310;
    public const int Ports = 16;

    private static readonly JsonSerializerOptions Json = new() { IncludeFields = true };
    private readonly UdpClient? _udp;
    private readonly int _first;

    public LoopbackNet()
    {
        _first = int.TryParse(Environment.GetEnvironmentVariable(PortSetting), out int p) ? p : DefaultPort;
        for (int port = _first; port < _first + Ports && _udp == null; port++)
        {
            try
            {
                _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                Port = port;
            }
            catch (SocketException)
            {
                // taken by another client: try the next
            }
        }
        if (_udp == null) Offline = $"every port of {_first}-{_first + Ports - 1} is taken ({PortSetting} moves the range)";
    }

    /// <summary>Why no port could be bound, or "" when one was.</summary>
    public string Offline { get; } = "";

    /// <summary>The port this client listens on; 0 when every port of the range was taken.</summary>
    public int Port { get; }

    public void Send(WireMessage message)
    {
        if (_udp == null) return;
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Json));
        for (int port = _first; port < _first + Ports; port++)
            if (port != Port)
                try { _udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port)); }
                catch (SocketException) { }
    }

    /// <summary>What has arrived since the last call; unreadable datagrams are dropped.</summary>
    public List<WireMessage> Receive()
    {
        var got = new List<WireMessage>();
        while (_udp is { Available: > 0 })
        {
            try
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                if (JsonSerializer.Deserialize<WireMessage>(_udp.Receive(ref from), Json) is { } m) got.Add(m);
            }
            catch (Exception ex) when (ex is SocketException or JsonException) { }
        }
        return got;
    }

    public void Dispose() => _udp?.Dispose();
}
