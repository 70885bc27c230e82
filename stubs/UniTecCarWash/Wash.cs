// STAND-IN: the UniTec car-wash controller on an RS-232 line (one end of a socat pty pair), written
// from the frames 007_SOLRENIX's CarWashSides/Unitec.cs builds and reads, for running and testing
// SOLRENIX here. Not the device's firmware.
// Frame: SOH, command(3), body length(3), sequence(3), "00000", STX, body, ETX, CRC-16/ARC of SOH..ETX
// as 4 hex digits, EOT. Each request is answered with the same command and sequence.
// Kept state: 3 programs and 2 options with three price levels, the wash codes issued (valid, used,
// cancelled) and their audit totals, and an online/fault status.
using System.Globalization;
using System.IO.Ports;
using System.Text;

namespace UniTecCarWash;

public sealed class Wash
{
    public const int Programs = 3, Options = 2, MaxFeatures = 12;
    private const byte Soh = 0x01, Stx = 0x02, Etx = 0x03, Eot = 0x04;

    public sealed class WashCode
    {
        public char State = '1'; // 1 valid, 2 used, 4 cancelled
        public int Program;
        public int Value;
    }

    public readonly string[] Names = { "Basic", "Deluxe", "Ultimate", "Wax", "Underbody" };
    /// <summary>Price in cents per feature (1-based: programs, then options) and level 0-2.</summary>
    public readonly int[,] Prices = new int[MaxFeatures + 1, 3];
    public readonly Dictionary<string, WashCode> Codes = new();
    public readonly long[] Issued = new long[MaxFeatures + 1];
    public readonly long[] Used = new long[MaxFeatures + 1];
    /// <summary>Every command received, in order.</summary>
    public readonly List<string> Commands = new();
    public volatile bool Fault;
    public event Action<string> Received;

    private readonly SerialPort port;
    private long nextCode = 4711000000;

    public string PortName => port.PortName;

    public Wash(string portName)
    {
        for (int f = 1; f <= Programs + Options; f++)
            for (int level = 0; level < 3; level++)
                Prices[f, level] = (f <= Programs ? 500 * f : 150) - 50 * level;
        port = new SerialPort(portName, 9600) { ReadTimeout = 200 };
        port.Open();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Stop() => port.Close();

    /// <summary>A customer washes with a valid code.</summary>
    public bool Use(string code)
    {
        lock (Codes)
        {
            if (!Codes.TryGetValue(code.PadLeft(10, '0'), out var c) || c.State != '1') return false;
            c.State = '2';
            Used[c.Program]++;
            return true;
        }
    }

    private void Serve()
    {
        var frame = new List<byte>();
        while (port.IsOpen)
        {
            int b;
            try { b = port.ReadByte(); }
            catch (TimeoutException) { continue; }
            catch (Exception) { return; }
            if (b == Soh) frame.Clear();
            frame.Add((byte)b);
            if (b != Eot) continue;
            byte[] request = frame.ToArray();
            frame.Clear();
            if (request.Length < 22 || request[0] != Soh || request[15] != Stx) continue;
            string text = Encoding.ASCII.GetString(request);
            int length = int.Parse(text.Substring(4, 3));
            if (request.Length != length + 22 || text.Substring(17 + length, 4) != Crc(request.AsSpan(0, 17 + length))) continue;
            string command = text.Substring(1, 3);
            string body = text.Substring(16, length);
            lock (Commands) Commands.Add(command);
            Received?.Invoke(command);
            byte[] reply = Frame(command, text.Substring(7, 3), Answer(command, body));
            try { port.Write(reply, 0, reply.Length); }
            catch (Exception) { return; }
        }
    }

    private string Answer(string command, string body)
    {
        lock (Codes)
        {
            switch (command)
            {
                case "010": return "POS 4000";
                case "160":
                    var config = new StringBuilder($"{Programs:00}{Options:00}00");
                    for (int f = 1; f <= Programs + Options; f++)
                        config.Append(f <= Programs ? "11" : "12").Append(Names[f - 1].PadRight(30));
                    return config.ToString();
                case "161": return Fault ? "99" : "01";
                case "141": return PriceLevel(body[0] - '0');
                case "142":
                    int level = body[0] - '0';
                    for (int f = 1; f <= MaxFeatures; f++) Prices[f, level] = int.Parse(body.Substring(1 + (f - 1) * 5, 5));
                    return body.Substring(0, 1);
                case "110": return NewCode(body);
                case "111":
                    return body + (Codes.TryGetValue(body, out var checkedCode) ? checkedCode.State : '3');
                case "112":
                    if (!Codes.TryGetValue(body, out var cancelled) || cancelled.State != '1') return "";
                    cancelled.State = '4';
                    return body;
                case "120": return Audit(body);
                default: return ""; // 199: acknowledgement of the last reply
            }
        }
    }

    private string PriceLevel(int level)
    {
        var prices = new StringBuilder(level.ToString("00"));
        for (int f = 1; f <= MaxFeatures; f++) prices.Append(Prices[f, level].ToString("00000"));
        return prices.ToString();
    }

    /// <summary>
    /// Body: item count(2), then '0' + feature number(2) per item, the program first. Reply: '1',
    /// the code(10), the option count(2), each option's feature number(2), the value(5).
    /// </summary>
    private string NewCode(string body)
    {
        int count = int.Parse(body.Substring(0, 2));
        var features = Enumerable.Range(0, count).Select(i => int.Parse(body.Substring(3 + i * 3, 2))).ToList();
        if (count < 1 || features[0] > Programs || features.Skip(1).Any(f => f <= Programs || f > Programs + Options)) return "0";
        string code = (nextCode++).ToString(CultureInfo.InvariantCulture);
        int value = features.Sum(f => Prices[f, 0]);
        Codes[code] = new WashCode { Program = features[0], Value = value };
        features.ForEach(f => Issued[f]++);
        return "1" + code + (count - 1).ToString("00") + string.Concat(features.Skip(1).Select(f => f.ToString("00"))) + value.ToString("00000");
    }

    /// <summary>Level(1), issued(10) and used(10) per feature, then the 11 totals of 10 digits.</summary>
    private string Audit(string level)
    {
        var audit = new StringBuilder(level.Substring(0, 1));
        for (int f = 1; f <= MaxFeatures; f++) audit.Append(Issued[f].ToString("0000000000")).Append(Used[f].ToString("0000000000"));
        long[] totals = new long[11];
        totals[4] = Used.Sum();
        totals[5] = Codes.Values.Sum(c => (long)c.Value);
        foreach (long total in totals) audit.Append(total.ToString("0000000000"));
        return audit.ToString();
    }

    private static byte[] Frame(string command, string sequence, string body)
    {
        var frame = new List<byte> { Soh };
        frame.AddRange(Encoding.ASCII.GetBytes(command + body.Length.ToString("000") + sequence + "00000"));
        frame.Add(Stx);
        frame.AddRange(Encoding.ASCII.GetBytes(body));
        frame.Add(Etx);
        frame.AddRange(Encoding.ASCII.GetBytes(Crc(frame.ToArray())));
        frame.Add(Eot);
        return frame.ToArray();
    }

    private static string Crc(ReadOnlySpan<byte> data)
    {
        ushort crc = 0;
        foreach (byte item in data)
        {
            crc ^= item;
            for (int i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc.ToString("X4");
    }
}
