using Mono.Nat;

namespace DalteNor.Launcher;

/// <summary>
/// Asks the router to forward one TCP port straight through to this
/// computer, using whichever of UPnP or NAT-PMP answers first. The mapping is
/// removed when co-op work ends.
/// </summary>
internal sealed class CoopPorts
{
    private static readonly TimeSpan DiscoveryTime = TimeSpan.FromSeconds(6);
    private const string Description = "DalteNor co-op";

    private INatDevice m_device;
    private Mapping m_mapping;

    public string Router { get; private set; } = "";

    /// <summary>True when the router will carry the port to this machine.</summary>
    public async Task<bool> OpenAsync(int port)
    {
        // Continuations run asynchronously so the discovery event thread does not carry on into
        // the mapping work.
        var found = new TaskCompletionSource<INatDevice>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps the first device that answers; later ones are ignored.
        void OnFound(object sender, DeviceEventArgs e) => found.TrySetResult(e.Device);

        NatUtility.DeviceFound += OnFound;
        try
        {
            NatUtility.StartDiscovery();
            // Giving up after 6 seconds leaves m_device null, so CloseAsync then does nothing.
            if (await Task.WhenAny(found.Task, Task.Delay(DiscoveryTime)) != found.Task)
                return false;

            m_device = found.Task.Result;
            // A lifetime of 0 asks for a mapping with no expiry, so it stays until deleted.
            m_mapping = new Mapping(Protocol.Tcp, port, port, 0, Description);
            await m_device.CreatePortMapAsync(m_mapping);
            Router = m_device.NatProtocol.ToString();
            return true;
        }
        catch (Exception e)
        {
            // On failure Router carries the error text instead of a protocol name.
            Router = e.Message;
            return false;
        }
        finally
        {
            // The handler is detached and discovery stopped on every path, including success and
            // timeout.
            NatUtility.DeviceFound -= OnFound;
            NatUtility.StopDiscovery();
        }
    }

    /// <summary>
    /// Removes the mapping. Nothing else clears it, so co-op work
    /// calls this when it finishes.
    /// </summary>
    public async Task CloseAsync()
    {
        if (m_device == null || m_mapping == null)
            return;

        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            // Deletion is capped at 3 seconds and its errors ignored; the references are cleared
            // regardless, so a second call does nothing.
            await m_device.DeletePortMapAsync(m_mapping).WaitAsync(timeout.Token);
        }
        catch (Exception) { }

        m_device = null;
        m_mapping = null;
    }
}
