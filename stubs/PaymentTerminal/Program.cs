// STAND-IN start for the payment terminal (see Terminal.cs).
// Usage: dotnet run --project stubs/PaymentTerminal -- [port=9700] [id=1] [manufacturer=Stand-in]
// Then type: swipe <track1> [track2] [track3] | keys <digits> | pin <pinblock> <ksn> | chip <atr>
//   | selected <tlv...> | online <tlv...> | result <Approved|Denied|Aborted> <reason> [tlv...] | scan <barcode> <symbology>
//   | split on|off (length and payload in two writes) | heartbeat
using PaymentTerminal;

var options = args.Select(a => a.Split('=', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
using var terminal = new Terminal(int.Parse(options.GetValueOrDefault("port", "9700")), int.Parse(options.GetValueOrDefault("id", "1")),
    options.GetValueOrDefault("manufacturer", "Stand-in Terminal"));
Console.WriteLine($"payment terminal {terminal.TerminalId} connected");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    string rest = w.Length > 1 ? w[1] : "";
    string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w.FirstOrDefault())
        {
            case "swipe": terminal.Swipe(words); break;
            case "keys": terminal.Keys(rest); break;
            case "pin": terminal.Pin(words[0], words[1]); break;
            case "chip": terminal.InsertChip(rest); break;
            case "selected": terminal.ApplicationSelected(rest); break;
            case "online": terminal.OnlineApprovalRequest(rest); break;
            case "result": terminal.TransactionResult(words[0], words[1], string.Join(' ', words.Skip(2))); break;
            case "scan": terminal.Scan(words[0], words[1]); break;
            case "split": terminal.SplitFrames = rest == "on"; break;
            case "heartbeat": terminal.Heartbeat(); break;
            default: Console.WriteLine("swipe <tracks> | keys <digits> | pin <block> <ksn> | chip <atr> | selected <tlv> | online <tlv> | result <status> <reason> [tlv] | scan <barcode> <symbology> | split on|off | heartbeat"); break;
        }
    }
    catch (Exception ex) { Console.WriteLine(ex.Message); }
}
