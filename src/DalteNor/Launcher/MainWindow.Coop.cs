using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

/// <summary>
/// The window's part in co-op: the agent the game talks to runs as long as the launcher does,
/// its joins end with the game, and joins still open at quit go on in a detached agent. The agent
/// works off the window's thread, as it does alone, so its waits never hold up the window or
/// wait on it.
/// </summary>
public partial class MainWindow
{
    private CoopAgent? m_coop;
    // False when another agent already had the port, so this one serves nothing.
    private bool m_coopRunning;

    /// <summary>
    /// Starts the agent. A port already held, as by the detached agent of a launcher that quit
    /// with joins open, leaves co-op to that agent.
    /// </summary>
    private void StartCoop()
    {
        m_coop = new CoopAgent(m_folder);
        try
        {
            Task.Run(m_coop.Start).GetAwaiter().GetResult();
            m_coopRunning = true;
        }
        catch (SocketException error)
        {
            LauncherLog.Write(m_folder, "Co-op: the agent's port is taken, so the agent already there serves the game: " + error.Message);
        }
    }

    /// <summary>Ends every join and closes a hosted game; after the game exits, before the server stops.</summary>
    private Task EndCoopAsync() => m_coop == null ? Task.CompletedTask : Task.Run(m_coop.EndAllAsync);

    /// <summary>The hosted game in the launcher's log, so a log bundle tells of it.</summary>
    private void NoteCoop()
    {
        if (m_coop?.IsHosting == true)
            LauncherLog.Write(m_folder, "Co-op: " + m_coop.Describe());
    }

    /// <summary>
    /// Stops the agent at quit. Joins it still keeps on disk are handed to a detached copy of the
    /// launcher, which carries them on or brings the characters home.
    /// </summary>
    private void StopCoop()
    {
        if (m_coop != null)
            Task.Run(m_coop.Dispose).Wait();
        if (m_coopRunning && new CoopTransfer(m_folder).SavedJoins().Any())
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--coop-agent") { UseShellExecute = false, CreateNoWindow = true });
    }
}
