// STAND-IN start for the pump board (see Board.cs).
// Usage: dotnet run --project stubs/PumpBoard -- [port=10001] [pumps=1,2] [version=H1.00]
// Then type: lift <pump> <hose> | flow <pump> <volume> | hang <pump> | status
using System.Globalization;
using PumpBoard;

var options = args.Select(a => a.Split('=', 2)).Where(a => a.Length == 2).ToDictionary(a => a[0], a => a[1]);
int port = int.Parse(options.GetValueOrDefault("port", "10001"));
var pumps = options.GetValueOrDefault("pumps", "1,2").Split(',').Select(int.Parse);
var board = new Board(port, pumps, options.GetValueOrDefault("version", "H1.00"));
Console.WriteLine($"pump board listening on 127.0.0.1:{board.Port}");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w.FirstOrDefault())
        {
            case "lift": board.Lift(int.Parse(w[1]), int.Parse(w[2])); break;
            case "flow": board.Flow(int.Parse(w[1]), decimal.Parse(w[2], CultureInfo.InvariantCulture)); break;
            case "hang": board.HangUp(int.Parse(w[1])); break;
            case "status":
                lock (board.Pumps)
                    foreach (var (id, p) in board.Pumps)
                        Console.WriteLine($"pump {id}: {p.State} hose {p.Hose} amount {p.Amount} volume {p.Volume} price {p.Prices[p.Hose]}");
                break;
            default: Console.WriteLine("lift <pump> <hose> | flow <pump> <volume> | hang <pump> | status"); break;
        }
    }
    catch (Exception ex) { Console.WriteLine(ex.Message); }
}
Thread.Sleep(Timeout.Infinite);
