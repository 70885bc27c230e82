// STAND-IN: the pump controller board behind a Telneno serial-to-Ethernet box, as 007's
// PumpSides/Mechanical.cs talks to it. It is not the device: it listens on 127.0.0.1, speaks the
// Telneno link in its plain mode (0x06, via AlteRel.Telneno.TelnenoProtocolEngine) and the board
// framing that Mechanical.cs builds and parses:
//   request  STX, two-digit pump id, message, ETX, check byte (two's complement of the byte sum)
//   query    (I status, V version, T<hose> totals) -> ACK, STX, id, command echo + data, ETX, check byte
//   action   (P price, A authorize, S stop (also an authorised pump), R resume, C clear sale) -> ACK
// A user or a test lifts a nozzle, dispenses and hangs up (Lift/Flow/HangUp, or stdin commands).
using System.Net;
using System.Net.Sockets;
using System.Text;
using AlteRel.Telneno;

namespace PumpBoard;

public class Pump
{
    public char State = 'I';
    public int Hose;
    public decimal Amount;
    public decimal Volume;
    public decimal Limit;
    public readonly decimal[] Prices = new decimal[10];
    public readonly decimal[] AmountTotals = new decimal[10];
    public readonly decimal[] VolumeTotals = new decimal[10];
    /// <summary>Requests received, counted by command letter.</summary>
    public readonly int[] Requests = new int[128];
}

public class Board
{
    private const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
    private readonly TcpListener listener;
    private readonly string version;
    private readonly bool hybrid;
    public readonly Dictionary<int, Pump> Pumps = new();
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public Board(int port, IEnumerable<int> pumpIds, string version = "H1.00")
    {
        this.version = version;
        hybrid = version.StartsWith('H');
        foreach (int id in pumpIds) Pumps[id] = new Pump();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(Accept) { IsBackground = true }.Start();
    }

    private readonly List<TcpClient> clients = new();

    /// <summary>Stops listening and drops the connected hosts, as a board that is switched off.</summary>
    public void Stop()
    {
        listener.Stop();
        lock (clients) clients.ForEach(c => c.Dispose());
    }

    public void Lift(int id, int hose) => Change(id, p =>
    {
        if (p.State == 'I') { p.State = 'H'; p.Hose = hose; }
    });

    /// <summary>Dispenses a volume at the hose price, up to the authorised limit.</summary>
    public void Flow(int id, decimal volume) => Change(id, p =>
    {
        if (p.State != 'A' && p.State != 'F') return;
        p.State = 'F';
        decimal price = p.Prices[p.Hose];
        if (price > 0 && p.Limit > 0 && p.Amount + volume * price > p.Limit) volume = (p.Limit - p.Amount) / price;
        p.Volume += Math.Round(volume, 3);
        p.Amount = Math.Round(p.Volume * price, 2);
    });

    public void HangUp(int id) => Change(id, p =>
    {
        if (p.State == 'F' || p.State == 'S')
        {
            p.AmountTotals[p.Hose] += p.Amount;
            p.VolumeTotals[p.Hose] += p.Volume;
            p.State = 'C';
        }
        else if (p.State == 'H' || p.State == 'A') p.State = 'I';
    });

    public char StateOf(int id)
    {
        lock (Pumps) return Pumps[id].State;
    }

    private void Change(int id, Action<Pump> change)
    {
        lock (Pumps)
        {
            Pump p = Pumps[id];
            char old = p.State;
            change(p);
            if (p.State != old) Console.WriteLine($"pump {id}: {old} -> {p.State} amount {p.Amount} volume {p.Volume}");
        }
    }

    private void Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch { return; }
            lock (clients) clients.Add(client);
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        // the box sends each reply as the board makes it, not held back until the host acknowledges the last one
        client.NoDelay = true;
        var engine = new TelnenoProtocolEngine();
        engine.PrimeMode((byte)TelnenoMode.NonEncrypted);
        var frame = new List<byte>();
        bool checkByteNext = false;
        NetworkStream stream = client.GetStream();
        engine.OnPlainByte += b =>
        {
            if (checkByteNext)
            {
                checkByteNext = false;
                frame.Add(b);
                byte[] reply = Reply(frame.ToArray());
                if (reply != null) { byte[] wire = engine.BuildTxFrame(reply); stream.Write(wire, 0, wire.Length); }
                frame.Clear();
            }
            else if (b == STX) { frame.Clear(); frame.Add(b); }
            else if (frame.Count > 0) { frame.Add(b); checkByteNext = b == ETX; }
        };
        byte[] buffer = new byte[256];
        try
        {
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < n; i++) engine.FeedByte(buffer[i]);
        }
        catch (Exception) { }
        client.Dispose();
    }

    /// <summary>Answers one whole request frame (STX .. ETX, check byte); null for another board's pump.</summary>
    private byte[] Reply(byte[] frame)
    {
        int sum = 0;
        foreach (byte b in frame) sum += b;
        if ((sum & 0xFF) != 0 || frame.Length < 6) return new[] { NAK };
        int id = (frame[1] - '0') * 10 + (frame[2] - '0');
        string msg = Encoding.ASCII.GetString(frame, 3, frame.Length - 5);
        if (!Pumps.ContainsKey(id)) return null;
        string data = null;
        Change(id, p =>
        {
            p.Requests[msg[0]]++;
            switch (msg[0])
            {
                case 'I':
                    data = $"I{p.State}{p.Hose}{(long)(p.Amount * 100):D8}{(long)(p.Volume * 1000):D8}";
                    break;
                case 'V':
                    data = "V" + version;
                    break;
                case 'T':
                    int h = msg[1] - '0';
                    data = $"T{h}{(long)(p.AmountTotals[h] * 100):D10}{(long)(p.VolumeTotals[h] * 1000):D10}";
                    break;
                case 'P':
                    p.Prices[msg[1] - '0'] = decimal.Parse(msg.Substring(2)) / 1000;
                    break;
                case 'A':
                    int hose = hybrid ? msg[1] - '0' : 0;
                    if (p.State == 'H' && (hose == 0 || hose == p.Hose))
                    {
                        p.Limit = decimal.Parse(msg.Substring(hybrid ? 2 : 1)) / 100;
                        p.Amount = 0;
                        p.Volume = 0;
                        p.State = 'A';
                    }
                    break;
                case 'S':
                    if (p.State == 'F' || p.State == 'A') p.State = 'S';
                    break;
                case 'R':
                    if (p.State == 'S') p.State = p.Volume > 0 ? 'F' : 'A';
                    break;
                case 'C':
                    if (p.State == 'C') p.State = 'I';
                    break;
            }
        });
        if (data == null) return new[] { ACK };
        var reply = new List<byte> { ACK, STX, frame[1], frame[2] };
        reply.AddRange(Encoding.ASCII.GetBytes(data));
        reply.Add(ETX);
        int replySum = 0;
        for (int i = 1; i < reply.Count; i++) replySum += reply[i];
        reply.Add((byte)((0x100 - replySum) & 0xFF));
        return reply.ToArray();
    }
}
