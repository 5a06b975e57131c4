using Avalonia.Headless.XUnit;
using DalteNor.Launcher;
using GalveLor;
using Xunit;

namespace ElvoBex.Tests;

public class ClientFontsTests
{
    [AvaloniaFact]
    public void TheTitleAndBodyFacesComeFromTheClientsFontsArchive()
    {
        string root = Directory.CreateTempSubdirectory("fonts-").FullName;
        try
        {
            const string Fonts = "/usr/share/fonts/truetype/dejavu/";
            MpqWriter.Write(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "Data")).FullName, "fonts.MPQ"), new Dictionary<string, byte[]>
            {
                [@"Fonts\MORPHEUS.TTF"] = File.ReadAllBytes(Fonts + "DejaVuSerif.ttf"),
                [@"Fonts\FRIZQT__.TTF"] = File.ReadAllBytes(Fonts + "DejaVuSans.ttf"),
            });

            ClientFonts.Load(ReportsTests.NewFolder(root));

            Assert.Equal("DejaVu Serif", ClientFonts.Title.FamilyNames[0]);
            Assert.Equal("DejaVu Sans", ClientFonts.Body.FamilyNames[0]);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
