using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DalteNor.Launcher;

/// <summary>
/// Who is listening on a port, in order to tell someone a program of theirs is in the way of ours.
/// </summary>
/// <remarks>
/// Knowing which program holds a port the server needs lets the player be told what to close, rather than
/// the connection simply timing out, and lets a leftover copy of our own programs be recognised by its folder.
/// </remarks>
internal static class PortOwners
{
    private const int IPv4 = 2;                  // AF_INET
    private const int IPv6 = 23;                 // AF_INET6
    /// <summary>
    /// With this class, each row carries the owning process id next to the port.
    /// </summary>
    private const int ListenersWithOwner = 3;    // TCP_TABLE_OWNER_PID_LISTENER, which carries the process id
    private const uint NoError = 0;
    private const uint QueryLimitedInformation = 0x1000;

    // Row layouts of MIB_TCPROW_OWNER_PID and MIB_TCP6ROW_OWNER_PID
    private const int IPv4RowSize = 24, IPv4PortOffset = 8, IPv4PidOffset = 20;   // dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid
    /// <summary>
    /// An IPv6 row carries a 16-byte address and a scope id before each port, which makes the rows
    /// larger and moves the offsets.
    /// </summary>
    private const int IPv6RowSize = 56, IPv6PortOffset = 20, IPv6PidOffset = 52;  // ucLocalAddr[16], dwLocalScopeId
    private const int SystemProcessId = 4;       // the System process: described as Windows rather than as anybody's program
    private const string LinuxListenState = "0A";

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool sorted, int family, int tableClass, uint reserved);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>Who is listening on <paramref name="port"/>.</summary>
    public static List<Owner> Listening(int port)
    {
        var ids = new HashSet<int>();
        if (Platform.IsWindows)
        {
            // Both address families are queried. A program listening on both appears once, because
            // ids is a set.
            ids.UnionWith(ListenerIds(IPv4, IPv4RowSize, IPv4PortOffset, IPv4PidOffset, port));
            ids.UnionWith(ListenerIds(IPv6, IPv6RowSize, IPv6PortOffset, IPv6PidOffset, port));
        }
        else
            // Linux lists its sockets under /proc.
            ids.UnionWith(LinuxListenerIds(port));

        var owners = new List<Owner>();
        foreach (int id in ids)
            owners.Add(Describe(id));
        return owners;
    }

    private static IEnumerable<int> ListenerIds(int family, int rowSize, int portOffset, int pidOffset, int port)
    {
        var ids = new List<int>();
        int size = 0;
        // This first call is made with no buffer and only fills in size. Its return value is
        // ignored.
        GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, ListenersWithOwner, 0);   // first call reports how much room it needs
        if (size <= 0) return ids;

        IntPtr table = Marshal.AllocHGlobal(size);
        try
        {
            // If the table grows between the two calls, this call fails and the family reports no
            // listeners.
            if (GetExtendedTcpTable(table, ref size, false, family, ListenersWithOwner, 0) != NoError)
                return ids;
            int count = Marshal.ReadInt32(table);                           // a table is its row count, then its rows
            for (int i = 0; i < count; i++)
            {
                // Example: the third row (i = 2) of IPv4 begins at 4 + 2 × 24 = 52 bytes.
                IntPtr row = table + 4 + i * rowSize;                       // the rows follow the count directly
                if (HostOrderPort(Marshal.ReadInt32(row + portOffset)) == port)
                    ids.Add(Marshal.ReadInt32(row + pidOffset));
            }
        }
        finally { Marshal.FreeHGlobal(table); }
        return ids;
    }
    /// <remarks>
    /// Linux lists sockets in /proc/net/tcp and /proc/net/tcp6 by inode; the process holding one is found
    /// through the links under each process's /proc/&lt;id&gt;/fd.
    /// </remarks>
    private static IEnumerable<int> LinuxListenerIds(int port)
    {
        var inodes = new HashSet<string>();
        foreach (string path in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(path)) continue;
            foreach (string line in File.ReadLines(path))
            {
                var fields = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than ten fields, such as the header line, are skipped.
                if (fields.Length < 10 || fields[3] != LinuxListenState) continue;      // 0A: a listening socket
                string local = fields[1];                                               // e.g. 0100007F:2A84, hex port after the :
                int colon = local.LastIndexOf(':');
                // The port is the hexadecimal part after the last colon. For example, "2A84" is
                // 10884.
                if (colon >= 0 && int.TryParse(local.Substring(colon + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int localPort) && localPort == port)
                    inodes.Add("socket:[" + fields[9] + "]");
            }
        }

        var ids = new List<int>();
        if (inodes.Count == 0) return ids;

        // Which process holds the socket open is recorded under that process's own folder, not here.
        foreach (string directory in Directory.EnumerateDirectories("/proc"))
        {
            // Only numeric folder names are processes. Other entries in /proc are skipped.
            if (!int.TryParse(Path.GetFileName(directory), out int processId)) continue;
            try
            {
                foreach (string descriptor in Directory.EnumerateFileSystemEntries(Path.Combine(directory, "fd")))
                {
                    string? target = new FileInfo(descriptor).LinkTarget;
                    // One matching descriptor is enough to stop scanning that process.
                    if (target != null && inodes.Contains(target)) { ids.Add(processId); break; }
                }
            }
            // Other people's processes, and processes that exited while we were reading; neither is ours to tell about.
            catch (Exception e) when (e is UnauthorizedAccessException or IOException) { }
        }
        return ids;
    }

    // The tables hold ports in network byte order in their lowest two bytes.
    private static int HostOrderPort(int networkOrder) => ((networkOrder & 0xFF) << 8) | ((networkOrder >> 8) & 0xFF);

    private static Owner Describe(int processId)
    {
        var owner = new Owner { ProcessId = processId, Path = ImagePath(processId) };
        try
        {
            using (var process = System.Diagnostics.Process.GetProcessById(processId)) { owner.Name = process.ProcessName; }
        }
        catch (ArgumentException) { }             // exited between being listed and being asked about
        catch (InvalidOperationException) { }

        return owner;
    }

    // Needs rights over that particular program, so it comes back null for others' and for the
    // protected ones like System - which is still worth saying who it is.
    private static string? ImagePath(int processId)
    {
        if (!Platform.IsWindows)
        {
            // On Linux the exe link gives the program's path. A process the launcher may not read
            // returns null.
            try { return new FileInfo($"/proc/{processId}/exe").LinkTarget; }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException) { return null; }
        }

        IntPtr handle = OpenProcess(QueryLimitedInformation, false, processId);
        if (handle == IntPtr.Zero) return null;
        try
        {
            var buffer = new StringBuilder(1024);
            int length = buffer.Capacity;
            // The size is in characters and is updated to the length actually written. A path
            // longer than 1024 characters fails and returns null.
            return QueryFullProcessImageName(handle, 0, buffer, ref length) ? buffer.ToString(0, length) : null;
        }
        finally { CloseHandle(handle); }
    }

    /// <summary>Whether the program's file lies inside <paramref name="folder"/>.</summary>
    public static bool IsInside(this Owner owner, string folder)
    {
        if (owner.Path == null) return false;
        var comparison = Platform.IsWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // The trailing separator means a program in "game2" is not counted as inside "game".
        string normalised = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return owner.Path.StartsWith(normalised, comparison);
    }

    /// <summary>One process listening on the port.</summary>
    public sealed class Owner
    {
        public int ProcessId { get; set; }
        public string? Name { get; set; }
        public string? Path { get; set; }

        /// <summary>
        /// What to call the program in a sentence that will be shown to people: its file name and folder when
        /// known, otherwise its process name or id; the System process is called Windows itself.
        /// </summary>
        public string Describe()
        {
            if (Platform.IsWindows && ProcessId == SystemProcessId) return Loc.T("Windows itself (System)");
            if (Path != null) return System.IO.Path.GetFileName(Path) + " (" + System.IO.Path.GetDirectoryName(Path) + ")";
            return Name ?? Loc.T("process {0}", ProcessId);
        }
        public Owner() { }
    }
}
