/*
 * Runs one automatic tank gauge link. The constructor reads the XML settings, then starts InitATG
 * without awaiting it. InitATG retries the serial or TCP connection every three seconds until it
 * opens, then attaches the protocol side. sendMessage is the request/response path over that link.
 * The static AnswerTankVerb merges the tanks of every ATG in Program.ATGs and keeps the selected
 * tank in a static field that all callers share.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Xml;

using SOLRENIX.AtgSides;

using SOLRENIX.Enums;

using SOLRENIX.Models;



namespace SOLRENIX.Models
{

	public class ATG
	{
		public int Id { get; private set; } = 1; // Default ID is 1, can be updated later from XML configuration if needed
		/// <summary>
		/// ConnectATGComm sets this true once the port opens or the socket connects. sendMessage
		/// sets it back to false when it finds the link down. InitATG keeps retrying while it is
		/// false.
		/// </summary>
		public bool channelInitialized { get; set; } = false;
		public List<ATGTank> tanks { get; set; } = new List<ATGTank>();   // for internal use only, tank data not returned to controller as is

		#region private members

		private ATGProtocol? atgProtocol { get; set; }
		private CommType? commType { get; set; }
		private string? ipAddress { get; set; }
		private string? port { get; set; }
		private SerialPort? spATG { get; set; }
		private Socket? socket { get; set; }

		private int? baud { get; set; }
		private string? parity { get; set; }
		private decimal? stopBits { get; set; }
		private int? dataBits { get; set; }

		/// <summary>
		/// Named after the configured port, so PORT COM3 gives atg-COM3.log. It stays null if the
		/// configuration fails to load.
		/// </summary>
		public string logfile { get; set; }
		#endregion

		public ATG(XmlNode atgConfiguration)
		{
			// InitATG is not awaited, so the constructor returns at once while connection attempts
			// go on. A failed load skips it, and this ATG never connects.
			if (LoadConfiguration(atgConfiguration))
			{
				AlteRel.Utils.LogAndPrintMsg("ATG Configuration Loaded Successfuly (" + atgProtocol.ToString() + ")", Program.logfile);
				logfile = "atg-" + port + ".log";
				InitATG();
			}
			else
				AlteRel.Utils.LogAndPrintMsg("ATG Setup Error", Program.logfile);
		}

		private bool LoadConfiguration(XmlNode atgConfiguration)
		{
			try
			{
				// Element names match case-insensitively through ToUpper, and unknown elements are
				// ignored. Any exception, for example from a tank node, makes the whole load
				// return false.
				foreach (XmlNode node in atgConfiguration.ChildNodes)
				{
					switch (node.Name.ToUpper())
					{
						case "PROTOCOL":
							if (Enum.TryParse<ATGProtocol>(node.InnerText, true, out var pm))
								atgProtocol = pm;
							break;
						case "COMMTYPE":
							if (Enum.TryParse<CommType>(node.InnerText, true, out var ct))
								commType = ct;
							break;
						case "IPADDRESS":
							ipAddress = node.InnerText;
							break;
						case "PORT":
							port = node.InnerText;
							break;
						case "BAUD":
							baud = AlteRel.Utils.ParseInt(node.InnerText);
							break;
						case "STOPBITS":
							stopBits = AlteRel.Utils.ParseDecimal(node.InnerText);
							break;
						case "DATABITS":
							dataBits= AlteRel.Utils.ParseInt(node.InnerText);
							break;
						case "PARITY":
							parity = node.InnerText;
							break;
						case "ID":
							Id = AlteRel.Utils.ParseInt(node.InnerText); // Default ID is 1, can be updated from XML configuration if needed
							break;
						case "TANKS":
							foreach (XmlNode tankNode in node.ChildNodes)
							{
								ATGTank atgtank = new ATGTank(tankNode, this);
								// A node not named tank, or one without an ID attribute, leaves Id
								// at 0, and that tank is dropped here.
								if (atgtank.Id != 0)
									tanks.Add(atgtank);
							}
							break;
					}
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private async Task InitATG()
		{
			try
			{
				// A false result and an exception both lead to a three-second pause, so the loop
				// neither spins nor gives up.
				while (!channelInitialized)
				{
					try
					{
						bool success = await ConnectATGComm();

						if (!success)
						{
							await Task.Delay(3000); // small wait instead of tight loop
						}
					}
					catch (Exception ex)
					{
						await Task.Delay(3000); // wait before retry
					}
				}

				// Only VR350 gets a side, built with this instance. INCON and an unset protocol
				// leave the ATG connected but not polled.
				switch (atgProtocol)
				{
					case ATGProtocol.VR350:
						new VR350(this);
						break;
					case ATGProtocol.VR250:
						AlteRel.Utils.LogAndPrintMsg("ATG VR250: no side is written for this protocol, the console is not polled", Program.logfile);
						break;
					case ATGProtocol.INCON:
						break;
					default:
						break;
				}
			}
			catch (Exception ex)
			{
				AlteRel.Utils.LogMsg("InitATG", logfile, ex, 0, null, true, true, 25, General.version);
			}
		}

		private async Task<bool> ConnectATGComm()
		{
			try
			{
				if (commType == CommType.Serial)    // Serial Communicator
				{
					if (port != null)
					{
						// A port missing from Program.availableSerialPorts is skipped with no
						// error, so the call returns false and InitATG retries.
						if (Program.availableSerialPorts.Contains(port))
						{
							// A missing BAUD or DATABITS becomes 0. Unparsable parity falls back
							// to None. Stop bits 1, 1.5 and 2 map to their enum values, and any
							// other or missing value gives One.
							spATG = new SerialPort
							{
								PortName = port,
								BaudRate = baud.GetValueOrDefault(),
								DataBits = dataBits.GetValueOrDefault(),
								Parity = Enum.TryParse<Parity>(parity, true, out var pa) ? pa : Parity.None,
								StopBits =
									stopBits == 1 ? StopBits.One :
									stopBits == 1.5M ? StopBits.OnePointFive :
									stopBits == 2 ? StopBits.Two :
									StopBits.One // default	
							};
							spATG.Open();
							channelInitialized = true;
						}
					}
				}
				else if (commType == CommType.Ethernet)
				{
					if (ipAddress != null)
					{
						System.Net.IPAddress ip = System.Net.IPAddress.Parse(ipAddress);
						System.Net.IPEndPoint ep = new System.Net.IPEndPoint(ip, AlteRel.Utils.ParseInt(port));

						socket?.Dispose();
						socket = new Socket(
							System.Net.Sockets.AddressFamily.InterNetwork,
							System.Net.Sockets.SocketType.Stream,
							System.Net.Sockets.ProtocolType.Tcp
						);

						try
						{
							// A failed connect is swallowed and followed by a blocking five-second
							// pause. socket.Connected then decides the result.
							await socket.ConnectAsync(ep);
						}
						catch
						{
							System.Threading.Thread.Sleep(5000); // Wait before retrying 	
						}

						if (socket.Connected)
						{
							channelInitialized = true;
						}
					}
				}

				return channelInitialized;
			}
			catch (Exception ex)
			{
				AlteRel.Utils.LogMsg("ConnectATGComm", logfile, null, 0, null, true, true, 25, General.version);
				return false;
			}
		}

		public async Task<string> sendMessage(string message)
		{		
			try
			{
				AlteRel.Utils.LogMsg("T-> " + message, logfile, null, 0, null, true, true, 25, General.version);
				string response = string.Empty;

				if (commType == CommType.Serial)
				{
					if (spATG != null)
					{
						if (!spATG.IsOpen)
						{
							channelInitialized = false;
							spATG = null;
							return string.Empty;
						}

						spATG.Write(message);

						// The reply is whatever ReadExisting finds buffered after this fixed
						// two-second wait.
						await Task.Delay(2000);

						response = spATG.ReadExisting();
					}
				}
				else if (commType == CommType.Ethernet)
				{
					if (socket != null)
					{
						// A dropped socket gets one reconnect attempt, and the call returns empty
						// if it fails.
						if (!socket.Connected)
						{
							channelInitialized = false;
							if (!await ConnectATGComm())
								return string.Empty;
						}

						byte[] messageBytes = Encoding.UTF8.GetBytes(message);
						await socket.SendAsync(messageBytes, SocketFlags.None);

						await Task.Delay(2000);

						byte[] buffer = new byte[4096];
						// A single receive of up to 4096 bytes forms the reply; anything beyond
						// that stays unread for this call.
						int bytesReceived = await socket.ReceiveAsync(buffer, SocketFlags.None);
						response = Encoding.UTF8.GetString(buffer, 0, bytesReceived);

					}	 

				}

				AlteRel.Utils.LogMsg("R-> " + response, logfile, null, 0, null, true, true, 25, General.version);
				return response;
			}
			catch (Exception ex)
			{
				// Callers get an empty string here, the same as when no port or socket exists.
				AlteRel.Utils.LogMsg("sendMessage", logfile, ex, 0, null, true, true, 25, General.version);
				return String.Empty;
			}
		}

		private static int reportTank = 0;	// tank named by TANKMONITORSTARTREPORT, 0 = every tank

		/// <summary>
		/// Answers the FD tank verbs from the tanks the ATG sides keep: TANKMONITORSTARTREPORT (Data = tank id, empty or 0 = all)
		/// picks the tanks, TANKMONITORREPORTSTATUS tells whether they have been polled, TANKMONITORREPORT gives their count, then one line per tank.
		/// </summary>
		public static List<string> AnswerTankVerb(string verb, Dictionary<string, string> data)
		{
			// This list is built from the selection as it stands before the switch, so a START
			// call does not see its own new value.
			List<ATGTank> reported = Program.ATGs.SelectMany(a => a.tanks).Where(t => reportTank == 0 || t.Id == reportTank).ToList();
			switch (verb.ToUpper())
			{
				case "TANKMONITORSTARTREPORT":
					// Example: Data "3" with tank 3 on any ATG stores 3, and later reports cover
					// only tank 3. An unknown id returns the error and keeps the earlier
					// selection.
					int tankId = AlteRel.Utils.ParseInt(data.GetValueOrDefault("Data"));
					if (tankId != 0 && !Program.ATGs.Any(a => a.getATGTank(tankId) != null))
						return new List<string> { "Error=SYSTEM_INVALID_DATA", "Code=2", "Message=Unknown tank " + tankId };
					reportTank = tankId;
					return new List<string> { "Result=OK" };
				case "TANKMONITORREPORTSTATUS":
					// READY requires at least one selected tank and every one of them polled. An
					// empty selection reads PENDING.
					return new List<string> { "Status=" + (reported.Count > 0 && reported.All(t => t.lastpoll != null) ? "READY" : "PENDING"), "Tanks=" + reported.Count };
				case "TANKMONITORREPORT":
					// The count comes first, then one line per tank with a two-digit id, such as
					// "Tanks=1" then "Tank03={...}". The atg back-reference is JsonIgnore, so
					// serializing a tank does not walk back into its ATG.
					return reported.Select(t => "Tank" + t.Id.ToString("00") + "=" + Newtonsoft.Json.JsonConvert.SerializeObject(t)).Prepend("Tanks=" + reported.Count).ToList();
				default:
					return new List<string> { "Error=SYSTEM_INVALID_FUNC", "Code=1", "Message=Unknown command" };
			}
		}

		public ATGTank? getATGTank(int id)
		{
			try
			{
				return tanks.Find(t => t.Id == id);
			}
			catch (Exception ex)
			{
				AlteRel.Utils.LogMsg("getATGTank", logfile, ex, 0, null, true, true, 25, General.version);
				return null;
			}
		}
	}
}
