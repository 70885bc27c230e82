/*
 * Serves a plain TCP status port for a monitoring client: the constructor binds and starts the
 * listener, a background thread accepts clients, and each client gets its own thread. That thread
 * treats every read as one request and passes it to Answer, which looks positions up in
 * Program.GDM's dispenser channels. GETPOSITIONSTATUS concatenates a status for positions 1 to 64;
 * GETSINGELPOSITIONSTATUS|n returns 25 '|'-separated fields for position n. Unknown requests and
 * unknown positions get no reply at all.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using AlteRel;
using SOLRENIX.Models;

namespace SOLRENIX
{
    /// <summary>
    /// The port the pump monitor (002) reads: each read is one bare ASCII request, answered in one
    /// write with no terminator. GETPOSITIONSTATUS gives one status digit per position 1-64;
    /// GETSINGELPOSITIONSTATUS|n gives the '|' fields of position n.
    /// </summary>
    public class GUIChannel
    {
        private const int Positions = 64;
        private readonly TcpListener listener;

        public GUIChannel(XmlNode guiConfiguration)
        {
            // Port 9100 applies when the configuration has no PORT child; when several are present
            // the last one wins, matched by trimmed upper-case name.
            int port = 9100;
            foreach (XmlNode node in guiConfiguration.ChildNodes)
            {
                if (node.Name.Trim().ToUpper() == "PORT") port = Utils.ParseInt(node.InnerText);
            }
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Utils.LogAndPrintMsg($"GUI port listening on {port}", Program.logfile);
            // A background thread does not keep the process alive once the main program ends.
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Close()
        {
            listener.Stop();
        }

        private void AcceptClients()
        {
            // Close stops the listener, which makes the blocked AcceptTcpClient throw; that error
            // is logged only while Program.active is still true, so a normal shutdown stays quiet.
            while (Program.active)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch (Exception ex)
                {
                    if (Program.active) Utils.LogMsg("GUIChannel-AcceptClients", Program.logfile, ex);
                }
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    byte[] buffer = new byte[1024];
                    int n;
                    // Each Read is taken as a complete request of at most 1024 bytes, so a client
                    // must send one whole request per write and wait for the answer before sending
                    // the next.
                    while (Program.active && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        string reply = Answer(Encoding.ASCII.GetString(buffer, 0, n).Trim());
                        // An empty answer writes nothing, leaving the client waiting with no
                        // reply.
                        if (reply.Length > 0)
                        {
                            byte[] bytes = Encoding.UTF8.GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.LogMsg("GUIChannel-Serve", Program.logfile, ex);
                }
            }
        }

        private static string Answer(string request)
        {
            // If the dispenser manager does not exist yet, an empty channel list is used so the
            // request is still answered.
            List<DispenserChannel> channels = Program.GDM?.channels ?? new List<DispenserChannel>();
            if (request == "GETPOSITIONSTATUS")
            {
                var sb = new StringBuilder();
                for (int i = 1; i <= Positions; i++)
                {
                    sb.Append(DispenserUtilities.getDispenserStatus(channels, i));
                }
                return sb.ToString();
            }
            if (request.StartsWith("GETSINGELPOSITIONSTATUS|"))
            {
                // Everything after the first '|' is the position: "GETSINGELPOSITIONSTATUS|12"
                // asks for position 12.
                int position = Utils.ParseInt(request.Substring(request.IndexOf('|') + 1));
                Dispenser d = DispenserUtilities.getDispenser(channels, position);
                if (d == null) return "";
                // All 25 slots always exist; the unfilled ones (2, 10, 16-23) stay empty, so a
                // reply for hose 3 on position 12 begins "12|3||".
                string[] fields = new string[25];
                Array.Fill(fields, "");
                fields[0] = position.ToString();
                fields[1] = d.SaleHose.ToString();
                // InvariantCulture keeps '.' as the decimal separator whatever the machine's
                // locale.
                fields[3] = d.PresetAmount?.ToString(CultureInfo.InvariantCulture) ?? "";
                fields[4] = d.SaleMOP.ToString();
                fields[5] = d.SaleAmount.ToString(CultureInfo.InvariantCulture);
                fields[6] = d.SaleVolume.ToString(CultureInfo.InvariantCulture);
                fields[7] = Flag(d.LoggedOn);
                fields[8] = Flag(d.Armed);
                // Field 9 reads 1 when authorisation is either enabled or has been received.
                fields[9] = Flag(d.Authorization_Enabled || d.Authorization_Received);
                fields[11] = Flag(d.DriveAway);
                fields[12] = Flag(d.FuelFlowing);
                fields[13] = Flag(d.OffHook);
                fields[14] = Flag(d.SaleReady);
                fields[15] = Flag(d.Stopped);
                fields[24] = d.Authorization_MOPType?.ToString() ?? "";
                return string.Join("|", fields);
            }
            return "";
        }

        private static string Flag(bool value) => value ? "1" : "0";
    }
}
