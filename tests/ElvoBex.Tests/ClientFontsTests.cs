/*
 * Writes a fonts archive into a temporary Data folder, loads ClientFonts from a game folder there,
 * and checks the title and body font families it yields.
 */
using Avalonia.Headless.XUnit;
using DalteNor.Launcher;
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
            // The stand-in game folder's Data/fonts.MPQ.
            Assert.True(Program.WriteFonts(Directory.CreateDirectory(Path.Combine(root, "Data")).FullName));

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
