// The example client: a console stand-in for the game client. It loads a world file, starts the
// DalvizoAi stand-in and the five plug-ins on one host, and takes typed lines (README lists them).
using EvriTro.Client;
using EvriTro.PluginSdk;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: EvriTro.Client <world.json>");
    return 2;
}
var worldPath = Path.GetFullPath(args[0]);
var dataFolder = Path.Combine(Path.GetDirectoryName(worldPath)!, Path.GetFileNameWithoutExtension(worldPath) + ".data");
var client = new Client(new EvriTroHost(World.Load(worldPath), dataFolder), Console.WriteLine);
client.Start();
string? line;
while ((line = Console.ReadLine()) != null && client.Run(line))
{
}
client.Stop();
return 0;
