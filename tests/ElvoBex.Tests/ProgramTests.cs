/*
 * Starts the launcher under xvfb-run and waits until its show pipe accepts a connection. It then
 * starts a second copy and expects that copy to exit with code 0 within 15 seconds while the first
 * keeps running.
 */
using System.Diagnostics;
using System.IO.Pipes;
using Xunit;

namespace ElvoBex.Tests;

public class ProgramTests
{
    [Fact]
    public void ASecondCopyHandsOverToTheRunningOneAndExits()
    {
        string launcher = Path.Combine(AppContext.BaseDirectory, "ElvoBex");
        using var first = Process.Start(new ProcessStartInfo("xvfb-run", $"-a \"{launcher}\"") { UseShellExecute = false })!;
        try
        {
            // The running copy listens for show requests once it holds the single-copy mutex.
            using (var ready = new NamedPipeClientStream(".", "DalteNorLauncher.Show", PipeDirection.Out))
                ready.Connect(30000);

            using var second = Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = false })!;
            Assert.True(second.WaitForExit(15000), "the second copy kept running");
            Assert.Equal(0, second.ExitCode);
            Assert.False(first.HasExited);
        }
        finally
        {
            // Killing the whole tree also ends the launcher and the display that xvfb-run started.
            first.Kill(entireProcessTree: true);
            first.WaitForExit();
        }
    }
}
