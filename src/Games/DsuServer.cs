using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HubDesktop.Games;

/// <summary>
/// A CemuHook DSU ("DualShock UDP") server on the loopback, which the emulator reads controllers from.
///
/// Every controller here becomes a DualShock 4 in one of four slots. A client asks for the protocol version, for
/// information on the slots it names, and for data; each data request is answered with a report for every slot,
/// connected or not, and reports keep flowing while the client is there.
/// </summary>
internal sealed class DsuServer : IDisposable
{
    private const ushort Version = 1001;
    private const uint MsgVersion = 0x100000, MsgPorts = 0x100001, MsgData = 0x100002;

    private readonly UdpClient _udp;
    public int Port { get; }
    private readonly Slot[] _slots = { new(), new(), new(), new() };

    private sealed class Slot
    {
        public bool On;
        public uint Packet;
        public int[] V = new int[24];
    }

    private readonly Dictionary<IPEndPoint, DateTime> _clients = new();
    private readonly object _lock = new();
    private readonly uint _id = (uint)Random.Shared.Next();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Without a free port, the object stays inert: Ready is false, nothing is received, and Send
    /// and Reply do nothing.
    /// </summary>
    public DsuServer(int firstPort)
    {
        // The first free port of the ten from firstPort.
        for (int p = firstPort; p < firstPort + 10 && _udp is null; p++)
        {
            try { _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, p)); Port = p; }
            catch (SocketException) { }
        }
        if (_udp is null) { Log.Info($"games: no port free for Dolphin's controllers ({firstPort}-{firstPort + 9})"); return; }

        // A UDP socket reports a previous datagram's "port unreachable" as an error on the next receive - it happens
        // whenever a client goes away - so that's switched off (SIO_UDP_CONNRESET).
        try { _udp.Client.IOControl(-1744830452, new byte[] { 0 }, null); } catch { }

        _ = Task.Run(ReceiveAsync);
        _ = Task.Run(TickAsync);
    }

    public bool Ready => _udp is not null;

    /// <summary>Whether any client has asked us for data.</summary>
    public bool Heard { get { lock (_lock) return _clients.Count > 0; } }

    /// <summary>Updated from the UI thread, read from the UDP thread; one lock keeps them coherent.</summary>
    public void Connect(int slot, bool on)
    {
        if (slot is < 0 or > 3) return;
        lock (_lock) { _slots[slot].On = on; Array.Clear(_slots[slot].V); }
        Send(slot);
    }

    /// <summary>v[0..15] buttons, v[16..19] left stick, v[20..23] right stick, each direction 0..32767.</summary>
    public void Set(int slot, int[] v)
    {
        if (slot is < 0 or > 3 || v.Length < 24) return;
        lock (_lock) Array.Copy(v, _slots[slot].V, 24);
        Send(slot);
    }

    private async Task ReceiveAsync()
    {
        while (!_stop.IsCancellationRequested && _udp is not null)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }

            var d = r.Buffer;
            // Header: "DSUC", u16 version, u16 length, u32 crc (not checked), u32 id, u32 type.
            if (d.Length < 20 || d[0] != 'D' || d[1] != 'S' || d[2] != 'U' || d[3] != 'C') continue;
            uint type = BitConverter.ToUInt32(d, 16);

            if (type == MsgVersion)
            {
                Reply(r.RemoteEndPoint, MsgVersion, w => w.Write(Version));
            }
            else if (type == MsgPorts && d.Length >= 24) // up to 4 slot ids
            {
                // The client's count is clamped to 0..4 and read no further than the packet goes.
                // Slot ids above 3 get no reply.
                for (int n = Math.Clamp(BitConverter.ToInt32(d, 20), 0, 4), i = 0; i < n && 24 + i < d.Length; i++)
                {
                    byte slot = d[24 + i];
                    if (slot <= 3) Reply(r.RemoteEndPoint, MsgPorts, w => { Shared(w, slot); w.Write((byte)0); });
                }
            }
            else if (type == MsgData)
            {
                bool fresh;
                // Each data request refreshes the client's timestamp. TickAsync drops a client
                // that has not asked for six seconds.
                lock (_lock) { fresh = !_clients.ContainsKey(r.RemoteEndPoint); _clients[r.RemoteEndPoint] = DateTime.UtcNow; }
                if (fresh) Log.Info($"games: the emulator reads the controllers (DSU port {Port})");
                // Every slot, the ones that are off too, so a client hears a pad went away.
                for (int slot = 0; slot < 4; slot++) Send(slot);
            }
        }
    }

    private async Task TickAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // Reports go out every 100 ms while a client is there; one that hasn't asked for six seconds is dropped.
            try { await Task.Delay(100, _stop.Token); } catch (OperationCanceledException) { break; }
            // The expired keys are copied to a list first, because entries can't be removed while
            // the dictionary is being enumerated.
            lock (_lock) foreach (var c in _clients.Where(c => DateTime.UtcNow - c.Value > TimeSpan.FromSeconds(6)).Select(c => c.Key).ToList()) _clients.Remove(c);
            for (int i = 0; i < 4; i++) Send(i);
        }
    }

    /// <summary>What every reply announces about a slot: its id, whether it is connected, the model, the
    /// connection type, a MAC and the battery.</summary>
    private void Shared(BinaryWriter w, int slot)
    {
        bool on;
        lock (_lock) on = _slots[slot].On;
        w.Write((byte)slot);
        w.Write((byte)(on ? 2 : 0));          // state: connected or not
        w.Write((byte)2);                     // model: full gyro; 1 would be partial
        w.Write((byte)1);                     // connection type: usb
        w.Write(new byte[] { 0x48, 0x55, 0x42, 0x01, (byte)(Port & 0xFF), (byte)slot }); // MAC: "HUB", 1, port, slot
        w.Write((byte)0x05);                  // battery: full
    }

    private void Send(int slot)
    {
        if (_udp is null) return;
        IEnumerable<IPEndPoint> clients;
        int[] v;
        uint packet;
        bool on;
        lock (_lock)
        {
            // With no client there is nothing to build. The packet counter does not advance
            // either.
            if (_clients.Count == 0) return;
            clients = _clients.Keys.ToList();
            // The values are copied under the lock so the packet is built outside it from one
            // consistent snapshot. Shared takes the lock again on its own.
            v = (int[])_slots[slot].V.Clone();
            // Counts per slot across all reports, from ticks and from Set and Connect alike.
            packet = ++_slots[slot].Packet;
            on = _slots[slot].On;
        }

        var d = Build(MsgData, w =>
        {
            Shared(w, slot);
            w.Write((byte)(on ? 1 : 0));      // connected
            w.Write(packet);

            int S(int i) => Math.Clamp(v[i], 0, 32767);
            bool B(int i) => v[i] != 0;
            // Two opposite directions as one stick axis, 128 at rest.
            byte Stick(int plus, int minus) => (byte)Math.Clamp(128 + (S(plus) - S(minus)) * 127 / 32767, 0, 255);
            // A raw 1 counts as a digital press and reads fully pressed. Otherwise the value is
            // scaled, for example 16384 gives 127.
            byte Analog(int i) => (byte)(v[i] == 1 ? 255 : Math.Clamp(S(i) * 255 / 32767, 0, 255));

            // The first button byte.
            w.Write((byte)((B(6) ? 0x80 : 0) | (B(5) ? 0x40 : 0) | (B(7) ? 0x20 : 0) | (B(4) ? 0x10 : 0)
                         | (B(3) ? 0x08 : 0) | (B(15) ? 0x04 : 0) | (B(14) ? 0x02 : 0) | (B(2) ? 0x01 : 0)));
            // The second button byte, its lowest two bits from the analogue values.
            w.Write((byte)((B(1) ? 0x80 : 0) | (B(0) ? 0x40 : 0) | (B(8) ? 0x20 : 0) | (B(9) ? 0x10 : 0)
                         | (B(11) ? 0x08 : 0) | (B(10) ? 0x04 : 0) | (Analog(13) > 127 ? 0x02 : 0) | (Analog(12) > 127 ? 0x01 : 0)));
            w.Write((byte)0); w.Write((byte)0); // PS and touch
            w.Write(Stick(16, 17)); w.Write(Stick(19, 18)); w.Write(Stick(20, 21)); w.Write(Stick(23, 22)); // left X, Y, right X, Y

            // Analogue buttons: the digital ones at full or nothing, then two from their values.
            foreach (var i in new[] { 6, 5, 7, 4, 1, 0, 8, 9, 11, 10 }) w.Write((byte)(B(i) ? 255 : 0));
            w.Write(Analog(13));
            w.Write(Analog(12));
            w.Write(new byte[12]);
            // TickCount64 is milliseconds since boot, so this is not wall-clock time.
            w.Write((ulong)(Environment.TickCount64 * 1000)); // timestamp in microseconds

            // Accelerometer and gyro: at rest.
            w.Write(new byte[24]);
        });

        // A send failure to one client doesn't stop delivery to the others.
        foreach (var c in clients) { try { _udp.Send(d, d.Length, c); } catch { } }
    }

    private void Reply(IPEndPoint to, uint type, Action<BinaryWriter> body)
    {
        var d = Build(type, body);
        try { _udp?.Send(d, d.Length, to); } catch { }
    }

    /// <summary>Magic "DSUS", version, length (of everything after these 16 bytes), CRC32 of the lot with this field
    /// zero, the server's id, the message type - the length and the CRC can't be written until the body is down, so
    /// the body is built first and the header fields are filled in afterwards.</summary>
    private byte[] Build(uint type, Action<BinaryWriter> body)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.ASCII, true))
        {
            w.Write("DSUS"u8.ToArray()); w.Write(Version); w.Write((ushort)0); w.Write(0u); w.Write(_id); w.Write(type);
            body(w);
        }
        var d = ms.ToArray();
        // The length counts everything after the 16-byte header. The CRC is computed next, with
        // its own field still zero from the header written above.
        BitConverter.GetBytes((ushort)(d.Length - 16)).CopyTo(d, 6);
        BitConverter.GetBytes(Crc32(d)).CopyTo(d, 8);
        return d;
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(byte[] data)
    {
        uint c = 0xFFFFFFFFu;
        // This is the standard reflected CRC-32, with the same polynomial and the same initial and
        // final inversion as zlib.
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }

    public void Dispose()
    {
        // Both loops watch this token. Disposing the socket also ends a receive that is still
        // pending.
        _stop.Cancel();
        try { _udp?.Dispose(); } catch { }
    }
}
