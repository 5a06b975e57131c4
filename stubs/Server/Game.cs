// Stands in for the game, DalteNor.x86_64: writes Logs/client.log in its folder and runs until it
// is closed.
using System.Runtime.InteropServices;

namespace DalteNor.StandIns;

internal static class Game
{
    public static int Run()
    {
        string log = Path.Combine(AppContext.BaseDirectory, "Logs", "client.log");
        Directory.CreateDirectory(Path.GetDirectoryName(log)!);
        File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Game started\n");
        using var closed = new ManualResetEventSlim();
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; closed.Set(); });
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; closed.Set(); });
        closed.Wait();
        File.AppendAllText(log, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Game closed\n");
        return 0;
    }
}
