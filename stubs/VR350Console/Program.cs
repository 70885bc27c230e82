// Stand-in for a Veeder-Root tank console (VR350 commands), for tests and local runs of SOLRENIX's ATG side.
// It keeps a few tanks and answers the requests AtgSides/VR350.cs sends (i201, i202TT, i203, i205, i206, i207,
// i217, i251) in the framing that file parses: SOH, echoed command, YYMMDDhhmm, records, "&&", 4 hex checksum, ETX.
// Start: dotnet run --project stubs/VR350Console -- --tcp 10002 | --serial /dev/pts/N   [--tank ID,volume,capacity,water,temp]...
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

var tanks = new List<ConsoleTank>();
string? serial = null;
int tcpPort = 10002;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--tcp") tcpPort = int.Parse(args[i + 1]);
    else if (args[i] == "--serial") serial = args[i + 1];
    else if (args[i] == "--tank")
    {
        decimal[] v = args[i + 1].Split(',').Select(s => decimal.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        tanks.Add(new ConsoleTank((int)v[0], v[1], v[2], v[3], v[4]));
    }
}
if (tanks.Count == 0)
    tanks.AddRange(new[] { new ConsoleTank(1, 12000, 20000, 1.5m, 16.5m), new ConsoleTank(2, 1500, 20000, 0, 17.25m) });

if (serial != null)
{
    Console.WriteLine("VR350 console on " + serial);
    using var port = new FileStream(serial, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
    Serve(port);
}
else
{
    var listener = new TcpListener(IPAddress.Loopback, tcpPort);
    listener.Start();
    Console.WriteLine("VR350 console on 127.0.0.1:" + tcpPort);
    while (true)
    {
        TcpClient client = listener.AcceptTcpClient();
        new Thread(() => { using (client) Serve(client.GetStream()); }) { IsBackground = true }.Start();
    }
}

// Reads requests of the form i + 5 digits (a leading SOH is skipped) and writes one framed reply for each.
void Serve(Stream stream)
{
    var pending = new StringBuilder();
    var buffer = new byte[1024];
    int n;
    try
    {
        while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            pending.Append(Encoding.ASCII.GetString(buffer, 0, n));
            string text = pending.ToString();
            int ix;
            while ((ix = text.IndexOf('i')) >= 0 && text.Length - ix >= 6)
            {
                string cmd = text.Substring(ix, 6);
                text = text.Substring(ix + 6);
                Console.WriteLine("<- " + cmd);
                byte[] reply = Encoding.ASCII.GetBytes(Frame(cmd, Answer(cmd)));
                stream.Write(reply, 0, reply.Length);
            }
            pending.Clear().Append(text);
        }
    }
    catch (IOException) { }
}

string Answer(string cmd)
{
    int tankId = int.Parse(cmd.Substring(4, 2));
    var sb = new StringBuilder();
    foreach (ConsoleTank t in tanks.Where(t => tankId == 0 || t.Id == tankId))
    {
        sb.Append(t.Id.ToString("00"));
        switch (cmd.Substring(0, 4))
        {
            case "i201":   // inventory: product, status, count, volume, TC volume, ullage, height, water, temp, water volume
                sb.Append(t.Product).Append("0000").Append("07").Append(Hex(t.Volume, t.TcVolume, t.Capacity - t.Volume, t.Height, t.Water, t.Temp, t.WaterVolume));
                break;
            case "i202":   // last delivery: product, count, start and end time, 10 values
                sb.Append(t.Product).Append("01").Append(Date(t.DeliveryStart)).Append(Date(t.DeliveryStart.AddMinutes(20))).Append("0A")
                  .Append(Hex(t.Volume - t.Delivered, t.Volume - t.Delivered, t.Water, t.Temp, t.Volume, t.TcVolume, t.Water, t.Temp, t.Height * (t.Volume - t.Delivered) / t.Volume, t.Height));
                break;
            case "i203":   // leak detect: product, start time, duration, 5 values then hourly changes
                sb.Append(t.Product).Append(Date(DateTime.Now.AddHours(-2))).Append("02").Append("07").Append(Hex(t.Temp, t.Temp, t.Volume, 0, t.Volume, 0, 0));
                break;
            case "i205":   // status: 00 normal, 01 one alarm (low product under a tenth of the capacity)
                sb.Append(t.LowProduct ? "01" : "00");
                break;
            case "i206":   // alarm history: count, then time and 4 hex alarm code (5 = low product)
                sb.Append(t.LowProduct ? "01" + Date(DateTime.Now.AddHours(-1)) + "0005" : "00");
                break;
            case "i207":   // leak test history: count (hex), type, number, test type, start, duration, volume, percent full
                sb.Append("01").Append("00").Append("01").Append("00").Append(Date(DateTime.Now.AddDays(-1))).Append(Hex(2, t.Volume, Math.Round(100 * t.Volume / t.Capacity, 1)));
                break;
            case "i217":   // tank profile (03 = linear)
                sb.Append("03");
                break;
            case "i251":   // CSLD result (01 = pass)
                sb.Append("01");
                break;
        }
    }
    return sb.ToString();
}

static string Date(DateTime t) => t.ToString("yyMMddHHmm", CultureInfo.InvariantCulture);

static string Hex(params decimal[] values) =>
    string.Concat(values.Select(v => BitConverter.SingleToInt32Bits((float)v).ToString("X8")));

// SOH, echoed command, time, data, "&&", then the 16 bit two's complement of the sum of all these characters.
static string Frame(string cmd, string data)
{
    string body = "\u0001" + cmd + Date(DateTime.Now) + data + "&&";
    int sum = body.Sum(c => (int)c);
    return body + ((-sum) & 0xFFFF).ToString("X4") + "\u0003";
}

record ConsoleTank(int Id, decimal Volume, decimal Capacity, decimal Water, decimal Temp)
{
    public int Product => Id % 10;
    public decimal TcVolume => Math.Round(Volume * (1 - 0.00095m * (Temp - 15)), 2);
    public decimal Height => Math.Round(Volume / Capacity * 2400, 1);
    public decimal WaterVolume => Water * 10;
    public decimal Delivered => Math.Min(Volume, 5000);
    public DateTime DeliveryStart => DateTime.Today.AddHours(6);
    public bool LowProduct => Volume < Capacity / 10;
}
