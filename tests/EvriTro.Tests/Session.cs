using EvriTro.PluginSdk;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvriTro.Tests;

/// <summary>A client on a world made by the test, in a folder of its own; typed lines as a user types them.</summary>
public sealed class Session : IDisposable
{
    public readonly List<string> Printed = new();
    public readonly Client.Client Client;
    public readonly string Folder = Directory.CreateTempSubdirectory("evritro").FullName;

    public Session(string worldJson)
    {
        Client = new Client.Client(new EvriTroHost(World.Parse(worldJson), Folder), Printed.Add);
        Client.Start();
    }

    /// <summary>The example client's sample world, as the README runs it.</summary>
    public static string SampleWorld => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/EvriTro.Client/world.json"));

    public EvriTroHost Host => Client.Host;

    /// <summary>Runs the lines and returns what they printed.</summary>
    public List<string> Type(params string[] lines)
    {
        int from = Printed.Count;
        foreach (var line in lines) Client.Run(line);
        return Printed.GetRange(from, Printed.Count - from);
    }

    public void Dispose()
    {
        Client.Stop();
        Directory.Delete(Folder, true);
    }
}
