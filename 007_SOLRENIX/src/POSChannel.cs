/*
 * Reads the POS settings, opens the link and serves requests on background threads. For TCP,
 * AcceptClients starts one thread per client, and each thread gets a distinct id. Serve decodes
 * the bytes it receives into text and appends them to a buffer. CutMessages takes the complete
 * requests off that buffer, and ProcessMessage passes each one to the handler for the configured
 * protocol. Serve writes each non-empty reply back on the same stream. The threads share the
 * closed flag, so Close can stop them without their failures being logged.
 */
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using AlteRel;
using SOLRENIX.Enums;
using SOLRENIX.POSProtocolHandlers;

namespace SOLRENIX
{
    /// <summary>
    /// One POS link of the configuration (a &lt;POS&gt; element): a TCP listener on Port that serves
    /// several clients (Ethernet), or the serial port Port names (Serial, 9600 8N1). Received bytes
    /// are cut into STX..ETX+check frames; text that does not start with STX is one bare request.
    /// Each request goes to the handler of Protocol and its reply is written back.
    /// </summary>
    public class POSChannel
    {
        private const char STX = '\u0002';
        private const char ETX = '\u0003';

        public CommType commType = CommType.Ethernet;
        public string port = "9200";
        public POSProtocol protocol = POSProtocol.PCC;
        public int volumeDecimalPlaces = 3;
        public int amountDecimalPlaces = 2;
        public int priceDecimalPlaces = 3;

        private readonly TcpListener listener;
        private readonly SerialPort serialPort;
        /// <summary>
        /// Increased with Interlocked.Increment, so accept passes get ids 1, 2, 3… even if
        /// accepting ever ran on more than one thread.
        /// </summary>
        private int lastTid;
        /// <summary>
        /// Volatile because Close sets it on one thread while the accept and serve threads read it
        /// after their blocking calls fail.
        /// </summary>
        private volatile bool closed;

        public POSChannel(XmlNode posConfiguration)
        {
            foreach (XmlNode node in posConfiguration.ChildNodes)
            {
                switch (node.Name.Trim().ToUpper())
                {
                    case "COMMTYPE":
                        // On text that does not parse, Enum.TryParse writes default(CommType) into
                        // the field rather than keeping the Ethernet default; the same holds for
                        // protocol below.
                        Enum.TryParse(node.InnerText.Trim(), true, out commType);
                        break;
                    case "PORT":
                        port = node.InnerText.Trim();
                        break;
                    case "PROTOCOL":
                        Enum.TryParse(node.InnerText.Trim(), true, out protocol);
                        break;
                    case "VOLUMEDP":
                        volumeDecimalPlaces = Utils.ParseInt(node.InnerText);
                        break;
                    case "DOLLARDP":
                        amountDecimalPlaces = Utils.ParseInt(node.InnerText);
                        break;
                    case "PPUDP":
                        priceDecimalPlaces = Utils.ParseInt(node.InnerText);
                        break;
                }
            }

            if (commType == CommType.Serial)
            {
                // The 500 ms read timeout makes Read throw TimeoutException, which Serve treats as
                // a reason to wait again, so the loop keeps rechecking Program.active.
                serialPort = new SerialPort(port, 9600) { ReadTimeout = 500 };
                serialPort.Open();
                new Thread(() => Serve(serialPort.BaseStream, null)) { IsBackground = true }.Start();
            }
            else
            {
                listener = new TcpListener(IPAddress.Any, Utils.ParseInt(port));
                listener.Start();
                new Thread(AcceptClients) { IsBackground = true }.Start();
            }
            Utils.LogAndPrintMsg($"POS {protocol} listening on {commType} {port}", Program.logfile);
        }

        public void Close()
        {
            // Set before stopping the listener and port, so the exceptions this causes in
            // AcceptTcpClient and Read end those threads quietly.
            closed = true;
            listener?.Stop();
            serialPort?.Close();
        }

        private void AcceptClients()
        {
            while (Program.active)
            {
                try
                {
                    // AcceptTcpClient blocks until a client connects; after Close stops the
                    // listener it throws, and the closed check returns.
                    var parameters = new HandleClientCommParameters(listener.AcceptTcpClient(), Interlocked.Increment(ref lastTid));
                    new Thread(HandleClientComm) { IsBackground = true }.Start(parameters);
                }
                catch (Exception ex)
                {
                    if (closed) return;
                    Utils.LogMsg("POSChannel-AcceptClients", Program.logfile, ex);
                }
            }
        }

        private void HandleClientComm(object parameters)
        {
            var client = (HandleClientCommParameters)parameters;
            using (client.client)
            {
                Serve(client.client.GetStream(), client);
            }
        }

        /// <summary>
        /// Reads until the peer closes (a serial read timeout only waits again), one reply per
        /// request, in order.
        /// </summary>
        private void Serve(Stream stream, HandleClientCommParameters client)
        {
            var pending = new StringBuilder();
            byte[] buffer = new byte[8192];
            // FD text is UTF-8, as its clients write it; the framed protocols are read byte for byte
            Encoding encoding = protocol == POSProtocol.FuelDirectSocketSerial ? Encoding.UTF8 : Encoding.Latin1;
            // A single Decoder carries a UTF-8 sequence that is split across two reads over into
            // the next GetChars call.
            Decoder decoder = encoding.GetDecoder();
            char[] chars = new char[buffer.Length];
            while (Program.active)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex)
                {
                    // Only a serial failure is logged; a TCP client that drops its connection just
                    // ends its thread.
                    if (!closed && serialPort != null) Utils.LogMsg("POSChannel-Serve", Program.logfile, ex);
                    return;
                }
                // Zero bytes means the peer closed the stream.
                if (n == 0) return;
                pending.Append(chars, 0, decoder.GetChars(buffer, 0, n, chars, 0));
                foreach (string message in CutMessages(pending))
                {
                    string reply = ProcessMessage(message, client);
                    // Handlers that return null or "" produce no write.
                    if (!string.IsNullOrEmpty(reply))
                    {
                        byte[] bytes = encoding.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the complete requests off the front of pending: a frame once its check byte has
        /// arrived, or the text before the next STX. An unfinished frame stays for the next read.
        /// </summary>
        public static List<string> CutMessages(StringBuilder pending)
        {
            var messages = new List<string>();
            while (pending.Length > 0)
            {
                string text = pending.ToString();
                int stx = text.IndexOf(STX);
                int end;
                // Anything before the first STX, or all of the text when there is no STX, is taken
                // as one bare request.
                if (stx != 0)
                {
                    end = stx < 0 ? text.Length : stx;
                }
                else
                {
                    int etx = text.IndexOf(ETX);
                    if (etx < 0 || etx + 1 >= text.Length) break;
                    end = etx + 2;
                }
                messages.Add(text.Substring(0, end));
                pending.Remove(0, end);
            }
            return messages;
        }

        public string ProcessMessage(string message, HandleClientCommParameters client)
        {
            // The client parameters go only to the PCC handler. An unknown protocol logs and
            // returns "", so the request gets no reply.
            switch (protocol)
            {
                case POSProtocol.PAM1000:
                case POSProtocol.PAM5000:
                    return POSPAMHandler.ProcessMessage(message, this, protocol);
                case POSProtocol.WayneHyperPIB:
                    return POSHyperPIBHandler.ProcessMessage(message, this);
                case POSProtocol.PCC:
                    return POSPCCHandler.ProcessMessage(message, this, client);
                case POSProtocol.FuelDirectSocketSerial:
                    return POSFDHandler.ProcessMessage(message, this);
                default:
                    Utils.LogMsg($"POSChannel: no handler for protocol {protocol}", Program.logfile);
                    return "";
            }
        }
    }
}
