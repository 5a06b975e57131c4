// Stand-in for the game client's folder: makes a stand-in game folder, with a WoW.exe placeholder
// (not the stock client, so Installer.IsStockClient refuses it) and Data/ archives written with
// GalveLor's own MpqWriter. The fonts are Debian's DejaVu faces under the client's font names.
//
// Usage: dotnet run --project stubs/GameFolder -- <folder>
using GalveLor;

static partial class Program
{
    private const string FontDir = "/usr/share/fonts/truetype/dejavu";

    internal static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: MakeGameFolder <folder>");
            return 2;
        }
        string folder = Path.GetFullPath(args[0]);
        string data = Path.Combine(folder, "Data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(folder, "WoW.exe"), "Stand-in for WoW.exe; not the game client.\n");
        if (!WriteFonts(data))
            return 1;
        WriteClientData(folder);
        Console.WriteLine($"Made a stand-in game folder in {folder}.");
        return 0;
    }

    /// <summary>Data/fonts.MPQ with the title face (MORPHEUS) and the text face (FRIZQT__).</summary>
    internal static bool WriteFonts(string data)
    {
        var fonts = new Dictionary<string, string>
        {
            [@"Fonts\MORPHEUS.TTF"] = Path.Combine(FontDir, "DejaVuSerif.ttf"),
            [@"Fonts\FRIZQT__.TTF"] = Path.Combine(FontDir, "DejaVuSans.ttf"),
        };
        var files = new Dictionary<string, byte[]>();
        foreach ((string name, string source) in fonts)
        {
            if (!File.Exists(source))
            {
                Console.Error.WriteLine($"Missing {source}: install Debian's fonts-dejavu-core.");
                return false;
            }
            files[name] = File.ReadAllBytes(source);
        }
        MpqWriter.Write(Path.Combine(data, "fonts.MPQ"), files);
        return true;
    }
}
