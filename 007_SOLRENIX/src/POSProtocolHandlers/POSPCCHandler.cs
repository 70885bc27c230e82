/*
 * Answers one PCC request, acting on Program.GDM. A request is STX, body, ETX and a check character:
 * the byte sum of STX..ETX negated, low seven bits (AlteRel.Utils.calculateCheckDigit). Commands
 * answer a bare ACK; data goes back as a frame of the same kind; a failure is NAK followed by a
 * frame holding the ErrorItem "DDEE" (position, low byte of the PccErrorCodes code).
 * Positions are two digits (nn), four after '!' (nnnn); money, volume and unit price carry the
 * DollarDP, VolumeDP and PPUDP decimals of the POS element.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using AlteRel;
using SOLRENIX.Enums;
using SOLRENIX.Models;

namespace SOLRENIX.POSProtocolHandlers
{
    public static class POSPCCHandler
    {
        private const char STX = '\u0002';
        private const char ETX = '\u0003';
        private const string ACK = "\u0006";
        private const string NAK = "\u0015";
        private const int Positions = 64;
        private const int TransferChunkSize = 4096;
        private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(60);
        private static int lastTransferId;

        /// <summary>
        /// client is the TCP client the request came from, null on a serial link.
        /// </summary>
        public static string ProcessMessage(string message, POSChannel pc, HandleClientCommParameters client)
        {
            string body = GetCoreMessage(message);
            if (body == null) return Error(0, 501);
            if (Program.GDM == null) return Error(0, 4);
            try
            {
                if (body == "K") return Frame("PCC " + General.version + " ");
                if (body == "F1") return Frame(string.Concat(Enumerable.Range(1, Positions).Select(Status)));
                if (body == "FE" || body == "!FE") return Frame(ConfiguredPositions(body == "FE" ? "00" : "0000"));
                // No licence is kept by this controller, so there is no licence state to report.
                if (body == "*T") return Error(0, 913);
                if (body == "*CR") return ReadConfiguration();
                if (body.StartsWith("*V") && body.Length == 3) return StartTransfer(body[2], client);
                if (body.StartsWith("!A")) return MultiHoseAuthorize(body, pc);
                if (body.StartsWith("!B")) return SaleInfo(body, Digits(body, 2, 4), body.Substring(6), pc);

                if ("CDNBIJA".IndexOf(body[0]) < 0) return Error(0, 1);
                int id = Digits(body, 1, 2);
                switch (body[0])
                {
                    case 'C': return Command(id, Program.GDM.Stop);
                    case 'D': return Command(id, Program.GDM.Resume);
                    case 'N': return Command(id, Program.GDM.Deauth);
                    case 'B':
                        if (body == $"B{id:00}C") return Command(id, Program.GDM.Payout);
                        if (body == $"B{id:00}R") return SaleInfo(body, id, "SHMV$P", pc);
                        break;
                    case 'I': return Totals(body, id, pc);
                    case 'J': return SetPrice(body, id, pc);
                    case 'A':
                        // "Ann m aaaaaa" (no hose) or "Ann h m aaaaaa vvvvvv"
                        bool shortForm = body.Length == 10;
                        int hose = shortForm ? 0 : Digits(body, 3, 1);
                        return Authorize(id, Digits(body, shortForm ? 3 : 4, 1), Digits(body, shortForm ? 4 : 5, 6),
                            shortForm ? 0 : Digits(body, 11, 6), hose == 0 ? null : hose, null, pc);
                }
                return Error(0, 1);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException || ex is OverflowException)
            {
                return Error(0, 2);
            }
            catch (Exception ex)
            {
                Utils.LogMsg("POSPCCHandler " + body, Program.logfile, ex);
                return Error(0, 1000);
            }
        }

        /// <summary>
        /// The body of a well-formed frame with a matching check character, otherwise null.
        /// </summary>
        private static string GetCoreMessage(string message)
        {
            if (message.Length < 3 || message[0] != STX || message[^2] != ETX) return null;
            byte check = Utils.calculateCheckDigit(Encoding.Latin1.GetBytes(message.Substring(0, message.Length - 1)));
            return message[^1] == check ? message.Substring(1, message.Length - 3) : null;
        }

        public static string Frame(string body)
        {
            string frame = STX + body + ETX;
            return frame + (char)Utils.calculateCheckDigit(Encoding.Latin1.GetBytes(frame));
        }

        private static string Error(int position, int code)
        {
            return NAK + Frame(new ErrorItem(position, code).ToString());
        }

        /// <summary>
        /// Digits only: a sign, a space or a short field is a FormatException or an
        /// ArgumentOutOfRangeException, answered as invalid data.
        /// </summary>
        private static int Digits(string body, int start, int length)
        {
            return int.Parse(body.Substring(start, length), NumberStyles.None, CultureInfo.InvariantCulture);
        }

        private static decimal Unscale(long value, int decimals) => value / (decimal)Math.Pow(10, decimals);

        private static string Scale(decimal value, int decimals, int width)
        {
            return ((long)Math.Round(value * (decimal)Math.Pow(10, decimals))).ToString(new string('0', width), CultureInfo.InvariantCulture);
        }

        private static string Status(int position) => DispenserUtilities.getDispenserStatus(Program.GDM.channels, position).ToString();

        /// <summary>
        /// Position number and status digit of every configured position.
        /// </summary>
        private static string ConfiguredPositions(string idFormat)
        {
            return string.Concat(Enumerable.Range(1, Positions).Where(i => Program.GDM.getDispenser(i) != null)
                .Select(i => i.ToString(idFormat, CultureInfo.InvariantCulture) + Status(i)));
        }

        private static string Command(int id, Func<int, bool> command)
        {
            if (Program.GDM.getDispenser(id) == null) return Error(id, 607);
            return command(id) ? ACK : Error(id, 611);
        }

        /// <summary>
        /// Mode: 0 credit / 1 cash money preset, 2 credit / 3 cash volume preset, 4 fill-up,
        /// 5 fill-up cash, 6 fill-up credit.
        /// </summary>
        private static string Authorize(int id, int mode, long amount, long volume, int? hose, int? hoseMask, POSChannel pc)
        {
            MOPType mop = mode switch
            {
                0 or 2 => MOPType.Credit,
                1 or 3 => MOPType.Cash,
                4 => MOPType.Fillup,
                5 => MOPType.FillupCash,
                6 => MOPType.FillupCredit,
                _ => throw new FormatException("mode " + mode)
            };
            decimal? presetAmount = mode < 2 ? Unscale(amount, pc.amountDecimalPlaces) : null;
            decimal? presetVolume = mode is 2 or 3 ? Unscale(volume, pc.volumeDecimalPlaces) : null;
            return Command(id, d => Program.GDM.Authorize(d, mop, presetAmount, presetVolume, null, hose, hoseMask));
        }

        /// <summary>
        /// "!Annnn?m" + 10-digit amount + 10-digit volume + hose mask in two hex characters (hose n
        /// is bit n-1; 00 allows every hose, a single bit names the hose).
        /// </summary>
        private static string MultiHoseAuthorize(string body, POSChannel pc)
        {
            if (body.Length != 30) return Error(0, 2);
            int mask = int.Parse(body.Substring(28, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            int? hose = BitOperations.PopCount((uint)mask) == 1 ? BitOperations.Log2((uint)mask) + 1 : null;
            return Authorize(Digits(body, 2, 4), Digits(body, 7, 1), long.Parse(body.Substring(8, 10), NumberStyles.None),
                long.Parse(body.Substring(18, 10), NumberStyles.None), hose, mask, pc);
        }

        /// <summary>
        /// The request followed by one value per field letter: S status, H hose, M MOP (1 cash),
        /// V volume, $ amount, P unit price, L preset limit. A letter the controller keeps nothing
        /// under adds nothing. The long form (!B) puts each letter before its value.
        /// </summary>
        private static string SaleInfo(string body, int id, string fields, POSChannel pc)
        {
            Dispenser d = Program.GDM.getDispenser(id);
            if (d == null) return Error(id, 607);
            var reply = new StringBuilder(body.StartsWith("!") ? body.Substring(0, 6) : body);
            foreach (char field in fields)
            {
                if (body.StartsWith("!")) reply.Append(field);
                reply.Append(field switch
                {
                    'S' => Status(id),
                    'H' => d.SaleHose.ToString(CultureInfo.InvariantCulture),
                    'M' => Program.GDM.GetDispenserMop(id),
                    'V' => Scale(Program.GDM.GetSaleVolume(id), pc.volumeDecimalPlaces, 8),
                    '$' => Scale(Program.GDM.GetSaleAmount(id), pc.amountDecimalPlaces, 8),
                    'P' => Scale(Program.GDM.GetSalePrice(id), pc.priceDecimalPlaces, 6),
                    'L' => d.PresetVolume != null ? Scale(d.PresetVolume.Value, pc.volumeDecimalPlaces, 8)
                                                  : Scale(d.PresetAmount ?? 0, pc.amountDecimalPlaces, 8),
                    _ => ""
                });
            }
            return Frame(reply.ToString());
        }

        /// <summary>
        /// "Innh": the request followed by the hose's volume, cash and credit totals, 12 digits each.
        /// </summary>
        private static string Totals(string body, int id, POSChannel pc)
        {
            Dispenser d = Program.GDM.getDispenser(id);
            if (d == null) return Error(id, 607);
            DispenserHose dh = d.getHose(Digits(body, 3, 1));
            if (dh == null) return Error(id, 608);
            return Frame(body + Scale(dh.volumeTotal, pc.volumeDecimalPlaces, 12)
                + Scale(dh.cashTotal, pc.amountDecimalPlaces, 12) + Scale(dh.creditTotal, pc.amountDecimalPlaces, 12));
        }

        /// <summary>
        /// "Jnnh W cccccc kkkkkk": credit then cash unit price of one hose, sent to the pump on the
        /// side's next pass.
        /// </summary>
        private static string SetPrice(string body, int id, POSChannel pc)
        {
            if (body.Length != 17 || body[4] != 'W') return Error(id, 2);
            Dispenser d = Program.GDM.getDispenser(id);
            if (d == null) return Error(id, 607);
            DispenserHose dh = d.getHose(Digits(body, 3, 1));
            if (dh == null) return Error(id, 608);
            dh.creditPrice = Unscale(Digits(body, 5, 6), pc.priceDecimalPlaces);
            dh.cashPrice = Unscale(Digits(body, 11, 6), pc.priceDecimalPlaces);
            dh.sendPrices = true;
            return ACK;
        }

        /// <summary>
        /// "a" + 12-digit byte length + 19-digit UTC ticks of the last write + base64 of the
        /// configuration file the controller loaded.
        /// </summary>
        private static string ReadConfiguration()
        {
            string path = new Uri(General.configuration.BaseURI).LocalPath;
            if (!File.Exists(path)) return Error(0, 913);
            byte[] xml = File.ReadAllBytes(path);
            return Frame("a" + xml.Length.ToString("000000000000", CultureInfo.InvariantCulture)
                + File.GetLastWriteTimeUtc(path).Ticks.ToString("0000000000000000000", CultureInfo.InvariantCulture)
                + Convert.ToBase64String(xml));
        }

        /// <summary>
        /// "*V" + type: zips the folder of that type (L logs, J json state files), then answers the
        /// 32-character VTP redirect to a one-shot transfer port. Types whose files this controller
        /// does not keep get FILE_NOT_EXIST.
        /// </summary>
        private static string StartTransfer(char type, HandleClientCommParameters client)
        {
            string folder = type switch
            {
                'L' => Path.Combine(AppContext.BaseDirectory, "Logs"),
                'J' => Program.JSON_DIRECTORY_NAME,
                _ => null
            };
            if (folder == null || !Directory.Exists(folder)) return Error(0, 913);

            string zip = Path.Combine(Path.GetTempPath(), $"solrenix-{type}-{Guid.NewGuid():N}.zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string file in Directory.GetFiles(folder))
                {
                    // log files may be open for writing
                    using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using Stream entry = archive.CreateEntry(Path.GetFileName(file)).Open();
                    source.CopyTo(entry);
                }
            }
            var transfer = new PendingBinaryTransfer
            {
                TransferId = (Interlocked.Increment(ref lastTransferId) - 1) % 9999 + 1,
                FilePath = zip,
                AllowedIp = (client?.client.Client.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "",
                ChunkSize = TransferChunkSize,
                TotalSize = new FileInfo(zip).Length,
                CreatedUtc = DateTime.UtcNow
            };
            transfer.ChunkCount = (int)((transfer.TotalSize + TransferChunkSize - 1) / TransferChunkSize);
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            new Thread(() => ServeTransfer(listener, transfer)) { IsBackground = true }.Start();
            return Frame(string.Create(CultureInfo.InvariantCulture,
                $"VTP{transfer.TransferId:0000}{((IPEndPoint)listener.LocalEndpoint).Port:00000}{transfer.TotalSize:0000000000}{transfer.ChunkSize:0000}{transfer.ChunkCount:000000}"));
        }

        /// <summary>
        /// Waits for the one connection of the redirect, from the requesting address, for
        /// "VBR" + id; then sends every chunk as VBC + id (u16) + index (u32) + length (u16) +
        /// bytes, and VBE + id (u16) + chunk count (u32), all big-endian.
        /// </summary>
        private static void ServeTransfer(TcpListener listener, PendingBinaryTransfer transfer)
        {
            try
            {
                Task<TcpClient> accept = listener.AcceptTcpClientAsync();
                if (!accept.Wait(transfer.CreatedUtc + TransferTimeout - DateTime.UtcNow)) return;
                using TcpClient client = accept.Result;
                if (transfer.AllowedIp != "" && ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() != transfer.AllowedIp) return;
                NetworkStream stream = client.GetStream();
                byte[] request = new byte[7];
                stream.ReadExactly(request);
                if (Encoding.ASCII.GetString(request) != $"VBR{transfer.TransferId:0000}") return;

                using FileStream file = File.OpenRead(transfer.FilePath);
                byte[] chunk = new byte[transfer.ChunkSize];
                for (int index = 0; index < transfer.ChunkCount; index++)
                {
                    int length = file.ReadAtLeast(chunk, chunk.Length, false);
                    byte[] header = new byte[11];
                    Encoding.ASCII.GetBytes("VBC", header);
                    BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(3), (ushort)transfer.TransferId);
                    BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(5), (uint)index);
                    BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(9), (ushort)length);
                    stream.Write(header);
                    stream.Write(chunk, 0, length);
                }
                byte[] end = new byte[9];
                Encoding.ASCII.GetBytes("VBE", end);
                BinaryPrimitives.WriteUInt16BigEndian(end.AsSpan(3), (ushort)transfer.TransferId);
                BinaryPrimitives.WriteUInt32BigEndian(end.AsSpan(5), (uint)transfer.ChunkCount);
                stream.Write(end);
            }
            catch (Exception ex)
            {
                Utils.LogMsg("POSPCCHandler-ServeTransfer", Program.logfile, ex);
            }
            finally
            {
                listener.Stop();
                File.Delete(transfer.FilePath);
            }
        }
    }
}
