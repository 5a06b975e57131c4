using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalteNor.Launcher;

// We ask a reflector for the address it sees us at, then punch to each peer from that same socket.
internal sealed class CoopPunch : IDisposable
{
    private static readonly TimeSpan DiscoverWait = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ReflectorKeepAlive = TimeSpan.FromSeconds(15);
    private const int DiscoverTries = 6;

    private readonly Socket m_udp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly IPEndPoint m_reflector;
    private readonly ConcurrentDictionary<ulong, CoopLink> m_links = new();
    private readonly CancellationTokenSource m_stop = new();
    private TaskCompletionSource<IPEndPoint> m_discovery;
    private string m_nonce = "";

    // What the reflector saw us as: our address outside the router, the address friends aim at.
    public IPEndPoint PublicEndPoint { get; private set; }

    private CoopPunch(IPEndPoint reflector)
    {
        m_reflector = reflector;
        m_udp.Bind(new IPEndPoint(IPAddress.Any, 0));

        // A datagram to a port nobody listens on comes back as an ICMP port-unreachable, and Windows
        // reports that against our own socket as a failed receive. This turns that reporting off.
        if (OperatingSystem.IsWindows())
        {
            const uint SIO_UDP_CONNRESET = 0x9800000C; // _WSAIOW(IOC_VENDOR, 12)
            m_udp.IOControl(unchecked((int)SIO_UDP_CONNRESET), [0, 0, 0, 0], null);
        }

        _ = ReceiveLoopAsync();
    }

    public static async Task<CoopPunch> StartAsync(string reflector)
    {
        if (!TryParseEndPoint(reflector, out var endPoint))
            return null;
        CoopPunch punch = new(endPoint);
        if (await punch.DiscoverAsync() is null)
        {
            punch.Dispose();
            return null;
        }

        _ = punch.KeepReflectorAsync();
        return punch;
    }

    // An IPv4 address and port and nothing else: no host name.
    public static bool TryParseEndPoint(string text, out IPEndPoint endPoint)
    {
        endPoint = null;
        return !string.IsNullOrEmpty(text) && IPEndPoint.TryParse(text, out endPoint) &&
            endPoint.AddressFamily == AddressFamily.InterNetwork && endPoint.Port > 0;
    }

    public static ulong NewSession() =>
        BinaryPrimitives.ReadUInt64LittleEndian(RandomNumberGenerator.GetBytes(8));

    public CoopLink Open(ulong session, IPEndPoint peer)
    {
        CoopLink link = new(this, session, peer);
        m_links[session] = link;
        link.Closed += () => m_links.TryRemove(new KeyValuePair<ulong, CoopLink>(session, link));
        link.Start(m_stop.Token);
        return link;
    }

    // The first answer wins: it arrives over the same socket the tunnel will use afterwards, so the
    // port it reads back out is already mapped by any box in between. Asks a few times in case of loss.
    private async Task<IPEndPoint> DiscoverAsync()
    {
        for (int attempt = 0; attempt < DiscoverTries && !m_stop.IsCancellationRequested; attempt++)
        {
            TaskCompletionSource<IPEndPoint> discovery = new(TaskCreationOptions.RunContinuationsAsynchronously);
            m_nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            m_discovery = discovery;
            Send(Encoding.ASCII.GetBytes($"HOA1 WHOAMI {m_nonce}".PadRight(64)), m_reflector);

            if (await Task.WhenAny(discovery.Task, Task.Delay(DiscoverWait)) == discovery.Task)
            {
                PublicEndPoint = discovery.Task.Result;
                return PublicEndPoint;
            }
        }

        return null;
    }

    // Asks the reflector again now and then, so the router keeps our mapping open.
    private async Task KeepReflectorAsync()
    {
        while (!m_stop.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(ReflectorKeepAlive, m_stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            await DiscoverAsync();
        }
    }

    internal void Send(byte[] packet, IPEndPoint to)
    {
        try
        {
            _ = m_udp.SendTo(packet, to);
        }
        catch (SocketException)
        {
            // Unreachable peers are expected while punching; carry on.
        }
        catch (ObjectDisposedException)
        {
            // Torn down during shutdown.
        }
    }

    private async Task ReceiveLoopAsync()
    {
        byte[] buffer = new byte[2048];
        EndPoint any = new IPEndPoint(IPAddress.Any, 0);
        while (!m_stop.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await m_udp.ReceiveFromAsync(buffer, SocketFlags.None, any, m_stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                // One ICMP port-unreachable can bounce off any endpoint we have ever aimed a datagram
                // at; carry on receiving.
                continue;
            }

            var from = (IPEndPoint)result.RemoteEndPoint;
            ReadOnlySpan<byte> received = buffer.AsSpan(0, result.ReceivedBytes);
            if (from.Equals(m_reflector))
                ReadReflector(received);
            else if (CoopLink.TryReadSession(received, out var session) &&
                     m_links.TryGetValue(session, out var link))
                link.Receive(received, from);
        }
    }

    private void ReadReflector(ReadOnlySpan<byte> packet)
    {
        string[] parts = Encoding.ASCII.GetString(packet).Trim().Split(' ');
        if (parts is not ["HOA1", "YOU", _, _, _] || parts[4] != m_nonce)
            return;
        if (!IPAddress.TryParse(parts[2], out IPAddress ip) || !int.TryParse(parts[3], out int port))
            return;
        m_discovery?.TrySetResult(new IPEndPoint(ip, port));
    }

    public void Dispose()
    {
        m_stop.Cancel();
        foreach (CoopLink link in m_links.Values.ToArray())
            link.Close();
        m_udp.Dispose();
    }
}

internal sealed class CoopLink
{
    private static readonly TimeSpan PunchInterval = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan PunchTime = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan SilenceLimit = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(20);

    private const byte Magic1 = (byte)'H';
    private const byte Magic2 = (byte)'P';
    private const byte Version = 1;
    private const int HeaderSize = 12;

    private const byte TypePunch = 1;
    private const byte TypeData = 2;
    private const byte TypeAck = 3;
    private const byte TypePing = 4;
    private const byte TypeBye = 5;

    // The first byte of each data frame says what it carries, followed by the stream number.
    private const byte FrameOpen = 1;
    private const byte FrameData = 2;
    private const byte FrameClose = 3;
    private const uint PeerStreamBit = 0x80000000;
    // The most one data frame carries: with its headers, 1171 bytes in all, under what a home router
    // will pass without fragmenting.
    public const int FramePayload = 1150;
    // How many frames may be in flight without an ack.
    private const int Window = 256;
    // The farthest ahead the receiver will hold an out-of-order frame; a gap this big is a broken
    // link, and buffering toward it grows without bound.
    private const int ReceiveAhead = 1024;
    // How many times to send one frame before giving up on the link instead.
    private const int MaxSends = 60;

    private readonly CoopPunch m_owner;
    private readonly ulong m_session;
    private IPEndPoint m_peer;

    private readonly object m_lock = new();
    private readonly SortedDictionary<uint, Pending> m_unacked = new();
    private readonly Dictionary<uint, byte[]> m_early = new();
    private readonly SemaphoreSlim m_window = new(Window, Window);
    private readonly ConcurrentDictionary<uint, CoopLinkStream> m_streams = new();
    // True once the peer is first heard from; false if the link closes before that.
    private readonly TaskCompletionSource<bool> m_heard = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource m_stop = new();
    private CancellationTokenRegistration m_stopRegistration;

    public event Action Closed;

    // Fired when the peer opens a stream before anything is listening for it; what to connect it to.
    // Null refuses the stream, and the opener sees its connection close.
    public Func<uint, CoopLinkStream> StreamOpened;

    public Task<bool> Connected => m_heard.Task;
    public bool IsClosed => m_closed != 0;
    private int m_closed;

    private uint m_nextSend;
    private uint m_nextReceive;
    private int m_nextStream;

    private double m_smoothedRtt = 200;
    private double m_rttVariance = 100;
    private DateTime m_started;
    private DateTime m_lastHeard;
    private DateTime m_lastSent;

    internal CoopLink(CoopPunch owner, ulong session, IPEndPoint peer)
    {
        m_owner = owner;
        m_session = session;
        m_peer = peer;
    }

    // Which link a datagram is for: the peer numbers the link by its own session, which is why the
    // address a datagram came from is never what this reads (the other network translates it).
    internal static bool TryReadSession(ReadOnlySpan<byte> packet, out ulong session)
    {
        session = 0;
        if (packet.Length < HeaderSize || packet[0] != Magic1 || packet[1] != Magic2 || packet[2] != Version)
            return false;
        session = BinaryPrimitives.ReadUInt64LittleEndian(packet[4..]);
        return true;
    }

    internal void Start(CancellationToken stop)
    {
        m_started = DateTime.UtcNow;
        m_stopRegistration = stop.Register(() => Close());
        _ = TickLoopAsync();
    }

    public async Task<CoopLinkStream> OpenStreamAsync()
    {
        uint id = (uint)Interlocked.Increment(ref m_nextStream);
        CoopLinkStream stream = new(this, id);
        m_streams[id] = stream;
        await SendFrameAsync(FrameOpen, id, ReadOnlyMemory<byte>.Empty);
        return stream;
    }

    internal Task SendDataAsync(uint stream, ReadOnlyMemory<byte> data) => SendFrameAsync(FrameData, stream, data);

    internal void CloseStream(uint stream)
    {
        if (m_streams.TryRemove(stream, out _))
            _ = SendFrameAsync(FrameClose, stream, ReadOnlyMemory<byte>.Empty);
    }

    private async Task SendFrameAsync(byte frame, uint stream, ReadOnlyMemory<byte> data)
    {
        try
        {
            await m_window.WaitAsync(m_stop.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        byte[] packet = new byte[21 + data.Length];
        WriteHeader(packet, TypeData);
        packet[16] = frame;
        // Both ends number the streams they open from one, so the number goes out with its top bit
        // flipped: the peer keeps the streams this end opens apart from its own.
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(17), stream ^ PeerStreamBit);
        data.Span.CopyTo(packet.AsSpan(21));

        lock (m_lock)
        {
            if (IsClosed)
                return;
            uint sequence = m_nextSend++;
            BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(HeaderSize), sequence);
            DateTime now = DateTime.UtcNow;
            m_unacked[sequence] = new Pending { Packet = packet, FirstSent = now, LastSent = now, Sends = 1 };
        }

        Transmit(packet);
    }

    private void WriteHeader(byte[] packet, byte type)
    {
        packet[0] = Magic1;
        packet[1] = Magic2;
        packet[2] = Version;
        packet[3] = type;
        BinaryPrimitives.WriteUInt64LittleEndian(packet.AsSpan(4), m_session);
    }

    private void Transmit(byte[] packet)
    {
        m_lastSent = DateTime.UtcNow;
        m_owner.Send(packet, m_peer);
    }

    private void SendControl(byte type)
    {
        byte[] packet = new byte[HeaderSize];
        WriteHeader(packet, type);
        Transmit(packet);
    }

    internal void Receive(ReadOnlySpan<byte> packet, IPEndPoint from)
    {
        if (IsClosed)
            return;

        m_peer = from;
        m_lastHeard = DateTime.UtcNow;
        if (!m_heard.Task.IsCompleted)
        {
            _ = m_heard.TrySetResult(true);
            SendControl(TypePunch);
        }

        byte type = packet[3];
        ReadOnlySpan<byte> body = packet[HeaderSize..];
        if (type == TypeData && body.Length >= 9)
            ReceiveData(BinaryPrimitives.ReadUInt32LittleEndian(body), body[4..].ToArray());
        else if (type == TypeAck && body.Length >= 8)
            ReceiveAck(BinaryPrimitives.ReadUInt32LittleEndian(body), BinaryPrimitives.ReadUInt32LittleEndian(body[4..]));
        else if (type == TypeBye)
            Close();
        // TypePunch carries nothing; hearing it is the answer.
    }

    // Sequences come out in the order they were sent, so what matters is that each frame lands where
    // it was sent, not when. A frame that arrives ahead of the one before it is held until that one
    // shows up; the holes are usually a datagram that was dropped and being sent again.
    private void ReceiveData(uint seq, byte[] frame)
    {
        List<byte[]> ready = [];
        uint next;
        uint bitmap = 0;
        lock (m_lock)
        {
            if (seq >= m_nextReceive && seq - m_nextReceive < ReceiveAhead)
                _ = m_early.TryAdd(seq, frame);

            while (m_early.Remove(m_nextReceive, out byte[] following))
            {
                ready.Add(following);
                m_nextReceive++;
            }

            // What follows that hole, as one bit each: what we already hold, so the ack tells the
            // sender what to send again.
            next = m_nextReceive;
            for (int bit = 0; bit < 32; bit++)
            {
                if (m_early.ContainsKey(next + 1 + (uint)bit))
                    bitmap |= 1u << bit;
            }
        }

        byte[] ack = new byte[HeaderSize + 8];
        WriteHeader(ack, TypeAck);
        BinaryPrimitives.WriteUInt32LittleEndian(ack.AsSpan(HeaderSize), next);
        BinaryPrimitives.WriteUInt32LittleEndian(ack.AsSpan(16), bitmap);
        Transmit(ack);

        foreach (byte[] readyFrame in ready)
            Deliver(readyFrame);
    }

    private void Deliver(byte[] frame)
    {
        byte kind = frame[0];
        uint stream = BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(1));
        if (kind == FrameOpen)
        {
            if (StreamOpened?.Invoke(stream) is { } opened)
                m_streams[stream] = opened;
            else
                _ = SendFrameAsync(FrameClose, stream, ReadOnlyMemory<byte>.Empty);
        }
        else if (kind == FrameData && m_streams.TryGetValue(stream, out CoopLinkStream receiver))
            receiver.Incoming(frame.AsMemory(5));
        else if (kind == FrameClose && m_streams.TryRemove(stream, out CoopLinkStream closing))
            closing.RemoteClosed();
    }

    private void ReceiveAck(uint next, uint bitmap)
    {
        DateTime now = DateTime.UtcNow;
        List<byte[]> resend = null;
        int released = 0;
        lock (m_lock)
        {
            // Cumulative: everything below this number has arrived.
            while (m_unacked.Count > 0)
            {
                KeyValuePair<uint, Pending> first = m_unacked.First();
                if (first.Key >= next)
                    break;
                if (first.Value.Sends == 1)
                    SampleRtt((now - first.Value.FirstSent).TotalMilliseconds);
                _ = m_unacked.Remove(first.Key);
                released++;
            }

            // Selective: what arrived out of order past the gap. A scattered drop then resends that
            // frame, not the whole window behind it.
            for (int bit = 0; bit < 32; bit++)
            {
                if ((bitmap & (1u << bit)) != 0 && m_unacked.Remove(next + 1 + (uint)bit))
                    released++;
            }

            // And the gap itself: resend it now rather than waiting for the timer.
            if (bitmap != 0 && m_unacked.TryGetValue(next, out Pending gap) &&
                (now - gap.LastSent).TotalMilliseconds > Math.Max(20, m_smoothedRtt))
            {
                gap.LastSent = now;
                gap.Sends++;
                resend = [gap.Packet];
            }
        }

        if (released > 0)
            _ = m_window.Release(released);
        if (resend != null)
            Transmit(resend[0]);
    }

    private void SampleRtt(double sample)
    {
        m_rttVariance = 0.75 * m_rttVariance + 0.25 * Math.Abs(m_smoothedRtt - sample);
        m_smoothedRtt = 0.875 * m_smoothedRtt + 0.125 * sample;
    }

    private double RetransmitAfterMs => Math.Clamp(m_smoothedRtt + 4 * m_rttVariance, 100, 1000);

    // One loop covers every state: punching, then carrying the tunnel. The link closes once
    // PunchTime has passed without an answer.
    private async Task TickLoopAsync()
    {
        while (!IsClosed)
        {
            try
            {
                await Task.Delay(TickInterval, m_stop.Token);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            DateTime now = DateTime.UtcNow;
            if (!m_heard.Task.IsCompleted)
            {
                if (now - m_started > PunchTime)
                {
                    Close();
                    break;
                }
                if (now - m_lastSent >= PunchInterval)
                    SendControl(TypePunch);
                continue;
            }

            if (now - m_lastHeard > SilenceLimit)
            {
                Close();
                break;
            }

            List<byte[]> resend = [];
            bool dead = false;
            lock (m_lock)
            {
                foreach (Pending pending in m_unacked.Values)
                {
                    // Exponential backoff per frame, capped; the first retry waits about one RTT.
                    if ((now - pending.LastSent).TotalMilliseconds <
                        RetransmitAfterMs * Math.Min(8, 1 << Math.Min(pending.Sends - 1, 3)))
                        continue;
                    if (pending.Sends >= MaxSends)
                    {
                        dead = true;
                        break;
                    }
                    pending.LastSent = now;
                    pending.Sends++;
                    resend.Add(pending.Packet);
                    if (resend.Count >= 32)
                        break;
                }
            }

            if (dead)
            {
                Close();
                break;
            }

            foreach (byte[] packet in resend)
                Transmit(packet);
            if (now - m_lastSent >= PingInterval)
                SendControl(TypePing);
        }
    }

    public void Close()
    {
        if (Interlocked.Exchange(ref m_closed, 1) != 0)
            return;
        if (m_heard.Task.IsCompleted)
            SendControl(TypeBye);
        _ = m_heard.TrySetResult(false);
        // A closed link is no longer held by the punch's token.
        _ = m_stopRegistration.Unregister();
        m_stop.Cancel();
        foreach (CoopLinkStream stream in m_streams.Values.ToArray())
            stream.RemoteClosed();
        m_streams.Clear();
        Closed?.Invoke();
    }

    private sealed class Pending
    {
        public byte[] Packet;
        public DateTime FirstSent;
        public DateTime LastSent;
        public int Sends;
    }
}
