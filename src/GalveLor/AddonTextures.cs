namespace GalveLor;

using System.Collections.Generic;
using System.IO;

static class AddonTextures
{
    /// <summary>The textures to ship with the add-on, as TGA files under <c>root/Interface/AddOns/DalteNor/Textures</c>.</summary>
    public static List<string> Write(ClientData client, string root)
    {
        // Created before writing so a fresh root works; CreateDirectory does nothing when the
        // folder already exists.
        var folder = Path.Combine(root, "Interface", "AddOns", "DalteNor", "Textures");
        Directory.CreateDirectory(folder);
        var images = new Dictionary<string, Image>
        {
            //the nine classes' crests, cut from the client's icons
            ["ClassCrests.tga"] = ClassCrests.Build(client),
            //the target frame with its "mana" bar hidden
            ["PlayerFrameNoPower.tga"] = PlayerFrameNoPower.Build(client),
        };
        var written = new List<string>();
        // Every file is overwritten on each run; the list returned holds the full paths in the
        // order written.
        foreach (var name in images.Keys)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Tga.Write(images[name]));
            written.Add(path);
        }
        return written;
    }

    /// <summary>An interface texture from the client's archives.</summary>
    public static Image ReadBlp(ClientData client, string path)
    {
        // A missing archive entry becomes FileNotFoundException with the path, so the caller sees
        // which texture is absent.
        var bytes = client.Read(path)
            ?? throw new FileNotFoundException(path + " is not in the client's archives.");
        return BlpReader.Decode(bytes);
    }
}
