/*
 * Sends short pump commands as framed ASCII packets over a TCP socket or a serial port and returns
 * the reply either raw or reduced to its body. It also formats replies for display and pulls a
 * version string from them. The connection is never owned here: the delegates supply the current
 * socket or port, the transport choice and a reconnect action, and are read at each call. SendPcc
 * frames the command with STX, ETX and a check character from CalculateCheckDigit, then hands it
 * to SendSocket or SendSerial; StripPccPacket runs the same check over the reply to validate it.
 * RenderPccControls and GetPccVersion work on strings only and send nothing.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO.Ports;

namespace FD2TestUtility.Services
{
    public sealed class PccFramedService
    {
        /// <summary>
        /// Called with true to connect again; its result says whether a socket is now usable.
        /// </summary>
        private readonly Func<bool, bool> connectSocket;
        private readonly Func<System.Net.Sockets.Socket> getSocket;
        private readonly Func<SerialPort> getSerial;
        private readonly Func<bool> getIsSerial;

        public PccFramedService(Func<bool, bool> connectSocket,
                                Func<System.Net.Sockets.Socket> getSocket,
                                Func<SerialPort> getSerial,
                                Func<bool> getIsSerial)
        {
            this.connectSocket = connectSocket;
            this.getSocket = getSocket;
            this.getSerial = getSerial;
            this.getIsSerial = getIsSerial;
        }

        public string SendPcc(string command, bool getRaw)
        {
            // Any exception on the first attempt triggers one reconnect and one retry, and a
            // second failure or a failed reconnect returns an empty string; the reconnect is the
            // socket one even when the serial port is selected.
            var reconnected = false;
            while (true)
            {
                try
                {
                    var newcmd = "\u0002" + command + "\u0003";
                    var encoding = new ASCIIEncoding();
                    var bCommand = encoding.GetBytes(newcmd);
                    // The check covers the whole frame, STX and ETX included, and is appended as
                    // one more character; e.g. for command A the bytes 0x02, 0x41, 0x03 sum to
                    // 0x46, giving 0x3A (a colon) as the last byte.
                    var check = CalculateCheckDigit(bCommand);
                    newcmd += (char)check;
                    var outBuf = encoding.GetBytes(newcmd);

                    if (getIsSerial())
                        return SendSerial(outBuf, getRaw);
                    else
                        return SendSocket(outBuf, getRaw);
                }
                catch (Exception)
                {
                    if (!reconnected)
                    {
                        var connected = connectSocket(true);
                        reconnected = true;
                        if (connected)
                            continue;
                    }
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Builds a test price from the hose number: the hose as three digits, the hose twice more,
        /// then 2, parsed as an integer; e.g. hose 3 gives 003332, returned as 3332, and hose 12
        /// gives 01212122.
        /// </summary>
        public int BuildCreditPriceForHose(int hose)
        {
            string ret;
            if (hose == 0)
            {
                ret = "000000";
            }
            else
            {
                var paddedHose = hose.ToString("000", CultureInfo.InvariantCulture);
                var hoseText = hose.ToString(CultureInfo.InvariantCulture);
                ret = paddedHose + hoseText + hoseText + "2";
            }
            return int.Parse(ret, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Same pattern as the credit price but ending in 1, e.g. hose 3 gives 3331; hose 0 gives 0
        /// in both.
        /// </summary>
        public int BuildCashPriceForHose(int hose)
        {
            string ret;
            if (hose == 0)
            {
                ret = "000000";
            }
            else
            {
                var paddedHose = hose.ToString("000", CultureInfo.InvariantCulture);
                var hoseText = hose.ToString(CultureInfo.InvariantCulture);
                ret = paddedHose + hoseText + hoseText + "1";
            }
            return int.Parse(ret, CultureInfo.InvariantCulture);
        }

        public string RenderPccControls(string? data)
        {
            if (string.IsNullOrEmpty(data))
                return "[no response]";

            // Trailing CR, LF and NUL are dropped first; the last remaining character is treated
            // as the check character and shown separately after the body.
            var lastIdx = data.Length - 1;
            while (lastIdx >= 0 && (data[lastIdx] == '\r' || data[lastIdx] == '\n' || data[lastIdx] == '\0'))
                lastIdx--;
            if (lastIdx < 0)
                return "[no response]";

            var bodyLen = lastIdx;
            var sb = new StringBuilder();
            for (var bi = 0; bi < bodyLen; bi++)
            {
                var ch = data[bi];
                // Interior CR, LF and NUL are skipped too; framing bytes get a bracketed hex tag
                // and a name, and any other non-printable, 0x04 and 0x05 included, appears as
                // 0xNN.
                if (ch == '\r' || ch == '\n' || ch == '\0') continue;
                switch (ch)
                {
                    case '\u0002': sb.Append("[02](STX)"); break;
                    case '\u0003': sb.Append("[03](ETX)"); break;
                    case '\u0006': sb.Append("[06](ACK)"); break;
                    case '\u0015': sb.Append("[15](NAK)"); break;
                    case '\u0004':
                    case '\u0005':
                    default:
                        if (ch >= 32 && ch <= 126) sb.Append(ch);
                        else sb.Append("0x").Append(((int)ch).ToString("X2", CultureInfo.InvariantCulture));
                        break;
                }
            }

            var last = data[lastIdx];
            // A printable last character is shown quoted with its hex, a non-printable one as hex
            // only; e.g. STX, AB, ETX and a colon render as [02](STX)AB[03](ETX)':' 0x3A.
            var lastTag = (last < 32 || last > 126)
                ? ("0x" + ((int)last).ToString("X2", CultureInfo.InvariantCulture))
                : ("'" + last + "' 0x" + ((int)last).ToString("X2", CultureInfo.InvariantCulture));
            var body = sb.ToString();
            // A reply of a single character has an empty body, shown as [no response] followed by
            // that character's tag.
            if (string.IsNullOrEmpty(body)) body = "[no response]";
            return body + lastTag;
        }

        public string? GetPccVersion(string frame)
        {
            if (string.IsNullOrEmpty(frame))
                return null;

            // Normalize frame: replace hex sequences (0x%02X) with corresponding ASCII characters
            var normalized = NormalizePccFrame(frame);

            // The marker is matched regardless of case, and the version is everything after it up
            // to whitespace, STX or ETX; e.g. STX, PCC 2.10, ETX yields 2.10, while a marker
            // followed at once by a delimiter yields null.
            var idx = normalized.IndexOf("PCC ", StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return null;

            idx += "PCC ".Length;
            if (idx >= normalized.Length)
                return null;

            var sb = new StringBuilder();
            for (var i = idx; i < normalized.Length; i++)
            {
                var c = normalized[i];
                if (char.IsWhiteSpace(c) || c == '\u0003' || c == '\u0002') // stop at whitespace/ETX/STX
                    break;
                sb.Append(c);
            }

            var ver = sb.ToString().Trim();
            if (ver.Length == 0)
                return null;

            return ver;
        }

        /// <summary>
        /// Turns 0xNN display tags back into characters so rendered text can be searched; the x
        /// must be lowercase although the early check ignores case, a parenthesised name right
        /// after the tag such as (STX) is dropped, and bracketed tags like [02] stay as they are.
        /// </summary>
        private static string NormalizePccFrame(string frame)
        {
            if (frame.IndexOf("0x", StringComparison.OrdinalIgnoreCase) < 0)
                return frame;

            var sb = new System.Text.StringBuilder(frame.Length);
            for (var i = 0; i < frame.Length; i++)
            {
                if (i + 3 < frame.Length && frame[i] == '0' && frame[i + 1] == 'x' && IsHex(frame[i + 2]) && IsHex(frame[i + 3]))
                {
                    var val = Convert.ToByte(frame.Substring(i + 2, 2), 16);
                    sb.Append((char)val);
                    i += 3; // skip 0x**
                    // skip the parenthetical (STX) etc if present
                    if (i + 1 < frame.Length && frame[i + 1] == '(')
                    {
                        var closeIdx = frame.IndexOf(')', i + 1);
                        if (closeIdx >= 0)
                            i = closeIdx; // skip name
                    }
                }
                else
                {
                    sb.Append(frame[i]);
                }
            }
            return sb.ToString();
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        private string SendSocket(byte[] outBuf, bool getRaw)
        {
            // Reconnects once when there is no connected socket; a failed reconnect returns an
            // empty string.
            var socket = getSocket();
            if (socket == null || !socket.Connected)
            {
                if (!connectSocket(true)) return string.Empty;
                socket = getSocket();
                if (socket == null) return string.Empty;
            }

            socket.Send(outBuf);
            // Waits a fixed 200 ms and then makes one Receive call, so the result is whatever has
            // arrived by then, up to 8192 bytes.
            Thread.Sleep(200);
            var received = new byte[8192];
            socket.Receive(received);
            // Conversion stops at the first zero byte, so text after a NUL in the reply is not
            // returned.
            var str = ByteArrayToCharString(received);
            if (!getRaw)
                str = StripPccPacket(str);
            return str;
        }

        private string SendSerial(byte[] outBuf, bool getRaw)
        {
            var serial = getSerial();
            // A missing or closed port returns an empty string without sending.
            if (serial == null || !serial.IsOpen) return string.Empty;

            serial.Write(outBuf, 0, outBuf.Length);
            // Read response: protocol expects STX ... ETX and CHK, optionally preceded by ACK.
            var buf = new byte[8192];
            var idx = 0;
            var sawAck = false;
            var sawStart = false;

            var tmp = new byte[1];
            // Reads one byte at a time with a 500 ms timeout; the first ACK is kept, other bytes
            // before STX are discarded, and from STX on everything is kept until ETX plus the
            // single check byte after it.
            try { serial.ReadTimeout = 500; } catch { }

            bool done = false;
            while (!done && idx < buf.Length)
            {
                try
                {
                    int r = serial.Read(tmp, 0, 1);
                    if (r > 0)
                    {
                        byte b = tmp[0];
                        if (!sawAck && b == 0x06) { sawAck = true; buf[idx++] = b; continue; }
                        if (!sawStart && b == 0x02) { sawStart = true; buf[idx++] = b; continue; }
                        if (sawStart)
                        {
                            buf[idx++] = b;
                            if (b == 0x03)
                            {
                                try { if (serial.Read(tmp, 0, 1) > 0 && idx < buf.Length) buf[idx++] = tmp[0]; }
                                catch (TimeoutException) { }
                                done = true;
                            }
                        }
                        continue;
                    }
                    continue;
                }
                catch (TimeoutException)
                {
                    // A timeout after an ACK with no STX returns just the ACK; any other timeout
                    // ends the read with whatever was collected.
                    if (sawAck && !sawStart) return "\u0006"; // ACK only
                    break;
                }
            }

            var str = ByteArrayToCharString(buf);
            if (!getRaw) str = StripPccPacket(str);
            return str;
        }

        /// <summary>
        /// Sums the bytes modulo 256, negates the sum in two's complement and keeps the low seven
        /// bits, so the result is always 0 to 127 and fits an ASCII character; an empty array gives
        /// 0.
        /// </summary>
        private byte CalculateCheckDigit(byte[] bytes)
        {
            byte check = 0;
            var first = true;
            foreach (var b in bytes)
            {
                if (first)
                {
                    check = b;
                    first = false;
                }
                else
                {
                    check += b;
                }
            }
            check = unchecked((byte)(0 - check));
            check = (byte)(check & 0x7F);
            return check;
        }

        private string StripPccPacket(string received)
        {
            try
            {
                var packet = received;
                if (packet.Length == 0) return string.Empty;

                // Starts at the first STX; without one, the first character is dropped instead,
                // and a reply of one character gives an empty string.
                var idx = packet.IndexOf('\u0002');
                if (idx < 0)
                {
                    if (packet.Length > 1) idx = 1;
                    else return string.Empty;
                }
                packet = packet.Substring(idx);

                // The last character is taken as the check and removed before the check is
                // recomputed over the rest.
                var check = packet[^1];
                packet = packet.Substring(0, packet.Length - 1);

                var bytes = new ASCIIEncoding().GetBytes(packet);
                // The frame is also accepted when its last character is ETX; on acceptance STX and
                // everything from the last ETX on are cut, leaving the body, while a check
                // mismatch gives an empty string.
                if (CalculateCheckDigit(bytes) == check || check == (char)3)
                {
                    var start = packet.IndexOf('\u0002');
                    if (start >= 0) packet = packet.Substring(start + 1);
                    var end = packet.LastIndexOf('\u0003');
                    if (end >= 0) packet = packet.Substring(0, end);
                }
                else
                {
                    packet = string.Empty;
                }
                return packet;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Maps each byte to the character of the same code until the first zero byte, then trims
        /// surrounding whitespace, which also drops CR and LF at both ends.
        /// </summary>
        private string ByteArrayToCharString(byte[] input)
        {
            var ret = string.Empty;
            foreach (var b in input)
            {
                if (b == 0) break;
                ret += (char)b;
            }
            return ret.Trim();
        }
    }
}
