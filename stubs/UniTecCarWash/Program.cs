// STAND-IN start for the UniTec car wash (see Wash.cs).
// Usage: socat pty,raw,echo=0,link=/tmp/cw-solrenix pty,raw,echo=0,link=/tmp/cw-wash &
//        dotnet run --project stubs/UniTecCarWash -- /tmp/cw-wash
// Then type: use <code> (a customer washes with it) | fault | online | codes
using UniTecCarWash;

var wash = new Wash(args.Length > 0 ? args[0] : "/tmp/cw-wash");
Console.WriteLine($"UniTec car wash on {wash.PortName}");
wash.Received += command => Console.WriteLine("received " + command);

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (w.FirstOrDefault())
    {
        case "use" when w.Length > 1: Console.WriteLine(wash.Use(w[1]) ? "used" : "not a valid code"); break;
        case "fault": wash.Fault = true; break;
        case "online": wash.Fault = false; break;
        case "codes":
            lock (wash.Codes)
                foreach (var (code, c) in wash.Codes) Console.WriteLine($"{code} state {c.State} program {c.Program} value {c.Value}");
            break;
        default: Console.WriteLine("use <code> | fault | online | codes"); break;
    }
}
Thread.Sleep(Timeout.Infinite);
