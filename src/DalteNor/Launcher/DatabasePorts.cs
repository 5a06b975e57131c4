/*
 * Picks the local port for MariaDB and remembers it in a text file in the launcher data folder.
 * Pick tries the candidates in order through the caller's test and saves whichever port it settles
 * on. Saved reads that port back, and CanListen is one possible test.
 */
using System.Net;
using System.Net.Sockets;

namespace DalteNor.Launcher;

/// The port MariaDB is put on: the saved one, or, when one is picked, the first usable of the
/// preferred and fallback ports, else any free port — saved for next time.
static class DatabasePorts
{
    public const int Preferred = 3306;

    static readonly int[] Fallbacks = { 13306, 23306, 33306, 43306, 53306 };

    static string SavedFile(GameFolder folder) => Path.Combine(folder.LauncherData, "database-port.txt");

    public static int Saved(GameFolder folder)
    {
        var file = SavedFile(folder);

        // A missing file, unparsable text or out-of-range value such as "70000" all give 3306.
        return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out var port) && port is > 0 and < 65536
            ? port
            : Preferred;
    }

    public static int Pick(GameFolder folder, Func<int, bool> usable)
    {
        var port = new[] { Preferred }.Concat(Fallbacks).FirstOrDefault(usable);

        // FirstOrDefault yields 0 only when no candidate passes, since none of them is 0.
        if (port == 0)
            port = AnyFreePort();

        Save(folder, port);

        return port;
    }

    public static void Save(GameFolder folder, int port)
    {
        Directory.CreateDirectory(folder.LauncherData);
        File.WriteAllText(SavedFile(folder), port.ToString());
    }

    public static bool CanListen(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);

        try
        {
            listener.Start();

            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            listener.Stop();
        }
    }

    static int AnyFreePort()
    {
        // Port 0 lets the OS assign a free port, read back from LocalEndpoint once started.
        var listener = new TcpListener(IPAddress.Loopback, 0);

        listener.Start();

        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        listener.Stop();

        return port;
    }
}
