using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace DalteNor.Launcher;

internal static class Program
{
    private const string InstanceName = "DalteNorLauncher";
    private const string ShowPipe = "DalteNorLauncher.Show";
    private const int RestartWaitMs = 3000;
    private const int ShowConnectMs = 1000;

    private static Mutex? s_single;

    /// Raised when another copy asks this one to come forward.
    public static event Action? ShowRequested;

    [STAThread]
    private static int Main(string[] args)
    {
        if (Array.IndexOf(args, "--coop-agent") >= 0)
        {
            // Detached child of a launcher closed mid-session.
            return RunCoopAgent();
        }

        var sourceAt = Array.IndexOf(args, "--source");
        if (sourceAt >= 0 && sourceAt + 1 < args.Length)
        {
            // Dev override: check against a published release folder
            UpdateCheck.LocalSource = args[sourceAt + 1];
        }

        // The mutex is created already owned; when another copy holds it, firstCopy is false and
        // ownership must still be won through OwnAfterRestart.
        s_single = new Mutex(true, InstanceName, out var firstCopy);
        // Only a copy that could not get the mutex within the restart wait forwards the request
        // and exits with 0.
        if (!firstCopy && !OwnAfterRestart())
        {
            AskRunningLauncherToShow();
            return 0;
        }

        // Hooked after the single-copy check so a second copy that only forwards a request never
        // records crashes.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            CrashReports.RecordLauncherCrash(e.ExceptionObject as Exception
                ?? new Exception(e.ExceptionObject?.ToString()));
        };
        ListenForShowRequests();

        try
        {
            // OnExplicitShutdown keeps the process alive after the last window closes; only an
            // explicit shutdown ends it.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args,
                ShutdownMode.OnExplicitShutdown);
        }
        finally
        {
            // Releases the name so a restarting copy waiting in OwnAfterRestart can take over.
            s_single.Dispose();
        }
    }

    private static int RunCoopAgent()
    {
        using var agent = new CoopAgent(GameFolder.Find());
        agent.Start();
        Console.WriteLine("Co-op agent running.");
        // Blocks the main thread for good; the agent works on its own threads, so the return below
        // is never reached.
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont();

    /// A copy that is restarting may still hold the mutex for a moment;
    /// wait for it to let go before giving up
    private static bool OwnAfterRestart()
    {
        try
        {
            // Waits up to RestartWaitMs (3 seconds) for the other copy to release the mutex.
            return s_single!.WaitOne(RestartWaitMs);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner exited without releasing; the mutex now belongs to this copy.
            return true;
        }
    }

    private static void AskRunningLauncherToShow()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", ShowPipe, PipeDirection.Out);
            // Connecting is the whole message; no bytes are written, so the server side treats any
            // connection as a show request.
            pipe.Connect(ShowConnectMs);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            // The mutex still being held can be a launcher finishing its own start,
            // a copy finishing a self-update, or a rebuild that never showed
        }
    }

    private static void ListenForShowRequests()
    {
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // One instance at a time: each pass serves a single connection, disposes the
                    // pipe and opens a fresh one.
                    using var pipe = new NamedPipeServerStream(
                        ShowPipe, PipeDirection.In, 1, PipeTransmissionMode.Byte);
                    await pipe.WaitForConnectionAsync();
                    ShowRequested?.Invoke();
                }
                catch (IOException)
                {
                    // Backs off for a second so a persistent pipe error does not spin the loop.
                    await Task.Delay(ShowConnectMs);
                }
            }
        });
    }
}
