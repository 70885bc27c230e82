// A short tour of the shared library's main calls.
using System.Text;
using AlteRel;
using AlteRel.Telneno;

// Calls the AlteRel helpers in turn: logging, lenient parsing, hex conversion, the PCC check digit
// and the LRC, password hashing, sequence numbers and a plain Telneno frame. It then waits briefly
// and prints where the log was written.
Utils.LogAndPrintMsg("AlteRel example started", "example.log", null, "example");
// Prints 42 for the trimmed text and 0 for the unparsable one.
Console.WriteLine($"ParseInt(\" 42 \") = {Utils.ParseInt(" 42 ")}, ParseInt(\"x\") = {Utils.ParseInt("x")}");
Console.WriteLine($"Hex32toDec(\"42C80000\") = {Utils.Hex32toDec("42C80000")}");
// Prints 4F4B, one hex pair per character.
Console.WriteLine($"CharStringToHexString(\"OK\") = {Utils.CharStringToHexString("OK")}");
byte[] frame = Encoding.ASCII.GetBytes("\u0002K\u0003");
// The sum 02+4B+03 is 0x50; negated this gives 0xB0, and masked to seven bits 0x30. The XOR of 4B
// and 03 is 0x48.
Console.WriteLine($"PCC check digit of STX K ETX = 0x{Utils.calculateCheckDigit(frame):X2}, LRC of K ETX = 0x{Utils.calculateLRC(frame[1..]):X2}");
string hash = PasswordHasher.HashPassword("S3cret!pw");
Console.WriteLine($"Password hash verifies: {PasswordHasher.VerifyPassword("S3cret!pw", hash)}");
var seq = new SeqNumber(1, 3);
Console.WriteLine($"SeqNumber(1,3): {seq.Increase()},{seq.Increase()},{seq.Increase()},{seq.Increase()}");
var engine = new TelnenoProtocolEngine();
engine.PrimeMode((byte)AlteRel.Telneno.TelnenoMode.NonEncrypted);
Console.WriteLine($"Telneno plain frame of 00 10 41: {Utils.ByteArrayToHexString(engine.BuildTxFrame(new byte[] { 0x00, 0x10, 0x41 }))}");
await Task.Delay(200); // let the log write finish
Console.WriteLine($"Log written to {Path.Combine(AppContext.BaseDirectory, "Logs", "example_0.log")}");
