/*
 * Carries TCP connections over a CoopLink. CoopTunnel listens on a loopback ephemeral port and
 * opens one link stream per accepted client. ToGate serves the other direction, connecting a
 * stream to a local gate port. Either way, PumpAsync copies bytes both ways until one direction
 * ends, then tears down both.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

// One stream carries one game connection.
internal sealed class CoopLinkStream
{
    private readonly CoopLink m_link;
    private readonly uint m_id;
    /// <summary>
    /// Unbounded, so Incoming never blocks the link's receive path; WriteIncomingAsync is the only
    /// reader.
    /// </summary>
    private readonly Channel<ReadOnlyMemory<byte>> m_incoming =
        Channel.CreateUnbounded<ReadOnlyMemory<byte>>(new UnboundedChannelOptions { SingleReader = true });

    internal CoopLinkStream(CoopLink link, uint id)
    {
        m_link = link;
        m_id = id;
    }

    // The receiving end: connects to the local gate port and pumps the stream through it.
    public static CoopLinkStream ToGate(CoopLink link, uint id, int gatePort)
    {
        CoopLinkStream stream = new(link, id);
        _ = stream.ConnectGateAsync(gatePort);
        return stream;
    }

    private async Task ConnectGateAsync(int gatePort)
    {
        TcpClient client = new(AddressFamily.InterNetwork);
        try
        {
            await client.ConnectAsync(IPAddress.Loopback, gatePort);
        }
        catch (SocketException)
        {
            client.Dispose();
            // Closing the stream tells the peer that the connection it opened is gone.
            m_link.CloseStream(m_id);
            return;
        }

        await PumpAsync(client);
    }

    /// <summary>
    /// Copies the bytes so the queued chunk owns its memory. Once the channel is completed,
    /// TryWrite drops the data.
    /// </summary>
    internal void Incoming(ReadOnlyMemory<byte> data) => _ = m_incoming.Writer.TryWrite(data.ToArray());
    /// <summary>
    /// Completing lets WriteIncomingAsync drain what is already queued and then finish.
    /// </summary>
    internal void RemoteClosed() => m_incoming.Writer.TryComplete();

    public async Task PumpAsync(TcpClient client)
    {
        using (client)
        {
            NetworkStream stream = client.GetStream();
            Task down = WriteIncomingAsync(stream);
            Task up = ReadOutgoingAsync(stream);
            _ = await Task.WhenAny(down, up);
            // CloseStream notifies the peer only if the stream is still registered. Completing the
            // channel ends the down side, and closing the client breaks the pending read on the up
            // side.
            m_link.CloseStream(m_id);
            m_incoming.Writer.TryComplete();
            client.Close();
            // The ContinueWith wrappers swallow faults from the aborted side, so teardown does not
            // throw.
            await Task.WhenAll(down.ContinueWith(_ => { }), up.ContinueWith(_ => { }));
        }
    }

    private async Task WriteIncomingAsync(NetworkStream stream)
    {
        await foreach (ReadOnlyMemory<byte> data in m_incoming.Reader.ReadAllAsync())
            await stream.WriteAsync(data);
    }

    private async Task ReadOutgoingAsync(NetworkStream stream)
    {
        // Sized so each read fits in one data frame.
        byte[] buffer = new byte[CoopLink.FramePayload];
        while (!m_link.IsClosed)
        {
            int read = await stream.ReadAsync(buffer);
            if (read <= 0)
                return;
            // Copies because the buffer is reused on the next read. Awaiting the send waits for a
            // window slot, which throttles reading to what the link can carry.
            await m_link.SendDataAsync(m_id, buffer.AsMemory(0, read).ToArray());
        }
    }
}

// A game connection into an open link: a loopback listener on an ephemeral port whose connections
// each get a stream of their own.
internal sealed class CoopTunnel : IDisposable
{
    private readonly CoopLink m_link;
    private readonly TcpListener m_listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource m_stop = new();

    public string Address => $"127.0.0.1:{((IPEndPoint)m_listener.LocalEndpoint).Port}";
    public bool IsClosed => m_link.IsClosed;

    public CoopTunnel(CoopLink link)
    {
        m_link = link;
        m_listener.Start();
        _ = AcceptLoopAsync();
    }

    private async Task AcceptLoopAsync()
    {
        while (!m_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await m_listener.AcceptTcpClientAsync(m_stop.Token);
            }
            catch (Exception)
            {
                // Cancellation from Dispose and a stopped listener both end the loop here.
                break;
            }

            // Connections accepted after the link has closed are dropped immediately.
            if (m_link.IsClosed)
            {
                client.Dispose();
                continue;
            }

            _ = TunnelAsync(client);
        }
    }

    private async Task TunnelAsync(TcpClient client)
    {
        CoopLinkStream stream = await m_link.OpenStreamAsync();
        await stream.PumpAsync(client);
    }

    public void Dispose()
    {
        m_stop.Cancel();
        m_listener.Stop();
        m_link.Close();
    }
}
