// Stands in for the game's server, its tools and the game itself (see ServerStandIns.csproj):
// picks what to be from the name this copy runs under.
using DalteNor.StandIns;

string name = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
// "--as NAME" runs a part without a copy of its own, as stubs/Lobby/try-coop.sh does from a checkout.
if (args.Length >= 2 && args[0] == "--as")
    (name, args) = (args[1], args[2..]);

return name switch
{
    "mangosd" => await WorldServer.RunAsync(args),
    "realmd" => await LoginServer.RunAsync(args),
    "MapExtractor" or "VMapExtractor" or "VMapAssembler" or "MoveMapGenerator" => Tools.Run(name, args),
    "DalteNor" => Game.Run(),
    _ => Usage(),
};

static int Usage()
{
    Console.Error.WriteLine("Run as mangosd, realmd, MapExtractor, VMapExtractor, VMapAssembler, MoveMapGenerator or DalteNor.");
    return 2;
}
