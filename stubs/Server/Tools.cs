// Stands in for the game's server tools the launcher runs in server/data: MapExtractor (maps and
// dbc tables from the client), VMapExtractor and VMapAssembler (line of sight), MoveMapGenerator
// (monster paths). Each checks its input and writes the files the launcher checks for.
namespace DalteNor.StandIns;

/// <summary>
/// Picks a tool by name, checks its input where it has one (MPQ archives for the two extractors,
/// extracted .map files for MoveMapGenerator), then writes short text files for maps 0 and 1 and
/// tile 3232 instead of data read from the archives. IO, missing-option, parse and argument-index
/// errors are printed and give exit code 1.
/// </summary>
internal static class Tools
{
    // The maps and tiles the stand-in world has.
    private static readonly int[] Maps = [0, 1];
    private const string Tile = "3232";

    public static int Run(string name, string[] args)
    {
        try
        {
            switch (name)
            {
                case "MapExtractor":
                    RequireArchives(Path.Combine(Value(args, "-i"), "Data"));
                    foreach (int map in Maps)
                        Write(Path.Combine("maps", $"{map:D3}{Tile}.map"), $"map {map}");
                    foreach (string table in new[] { "Map", "AreaTable", "Spell" })
                        Write(Path.Combine("dbc", table + ".dbc"), "WDBC");
                    break;
                case "VMapExtractor":
                    RequireArchives(Value(args, "-d"));
                    foreach (int map in Maps)
                        Write(Path.Combine("Buildings", $"{map:D3}.vmo"), $"buildings of map {map}");
                    break;
                case "VMapAssembler":
                    foreach (string building in Directory.GetFiles(args[0], "*.vmo"))
                        Write(Path.Combine(args[1], Path.GetFileNameWithoutExtension(building) + ".vmtree"), File.ReadAllText(building));
                    break;
                case "MoveMapGenerator":
                    if (!Directory.EnumerateFiles("maps", $"{int.Parse(args[0]):D3}*.map").Any())
                        throw new InvalidDataException($"No maps for map {args[0]}; run MapExtractor first.");
                    int at = Array.IndexOf(args, "--tile");
                    if (at < 0)
                        Write(Path.Combine("mmaps", $"{int.Parse(args[0]):D3}.mmap"), $"paths of map {args[0]}");
                    else
                    {
                        string[] xy = args[at + 1].Split(',');
                        Write(Path.Combine("mmaps", $"{int.Parse(args[0]):D3}{int.Parse(xy[1]):D2}{int.Parse(xy[0]):D2}.mmtile"), $"paths of {args[at + 1]}");
                    }
                    break;
            }
            return 0;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or IndexOutOfRangeException)
        {
            Console.Error.WriteLine($"{name}: {ex.Message}");
            return 1;
        }
    }

    private static string Value(string[] args, string option)
    {
        int at = Array.IndexOf(args, option);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : throw new InvalidDataException($"{option} is missing.");
    }

    private static void RequireArchives(string data)
    {
        if (!Directory.Exists(data) || !Directory.EnumerateFiles(data, "*.MPQ", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).Any())
            throw new InvalidDataException($"No MPQ archives in {data}.");
    }

    private static void Write(string file, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
    }
}
