using System.IO.Ports;
using System.Net.Sockets;
using System.Xml;
using AlteRel;
using AlteRel.Telneno;
using Newtonsoft.Json;
using SOLRENIX.Enums;
using SOLRENIX.PumpSides;

namespace SOLRENIX.Models;

/// <summary>
/// One DISPENSERCHANNEL of the configuration: its positions, the link to the pump board (TCP to the
/// serial-to-Ethernet box at IPAddress:Port, or a serial port) spoken through the Telneno engine in
/// its plain mode, and the pump side its Protocol names.
/// </summary>
public class DispenserChannel
{
	private const int ResponseTimeoutMs = 500;
	private const int ReconnectIntervalMs = 2000;

	public int channelId { get; set; }
	public string protocol { get; set; } = string.Empty;
	public CommType commType { get; set; } = CommType.Ethernet;
	public string ipAddress { get; set; } = string.Empty;
	/// <summary>
	/// TCP port of the serial-to-Ethernet box, or the serial port name. 001 writes none, so the
	/// box's data port 10001 is used then.
	/// </summary>
	public string port { get; set; } = "10001";
	public int baud { get; set; } = 9600;
	public string logfile { get; set; }

	private int? volumeDP;
	private int? amountDP;
	private int? priceDP;
	private string dispensersDataFile;
	private string lastStoredState;

	/// <summary>
	/// Replaced as a whole by ProcessStructureChanges, never changed in place, so other threads
	/// always read a complete list.
	/// </summary>
	public List<Dispenser> dispensers { get; private set; } = new List<Dispenser>();
	private readonly Queue<(bool add, int id)> structureChanges = new Queue<(bool add, int id)>();

	private readonly object io = new object();
	private readonly Queue<byte> rx = new Queue<byte>();
	private TcpClient tcp;
	private SerialPort serial;
	private Stream stream;
	private TelnenoProtocolEngine engine;
	private DateTime lastConnectAttempt = DateTime.MinValue;
	private bool closed;

	public DispenserChannel(XmlNode channelConfiguration)
	{
		foreach (XmlNode node in channelConfiguration.ChildNodes)
		{
			switch (node.Name.Trim().ToUpper())
			{
				case "CHANNELID":
					channelId = Utils.ParseInt(node.InnerText);
					break;
				case "PROTOCOL":
					protocol = node.InnerText.Trim();
					break;
				case "COMMTYPE":
					if (Enum.TryParse<CommType>(node.InnerText, true, out var ct))
						commType = ct;
					break;
				case "IPADDRESS":
					ipAddress = node.InnerText.Trim();
					break;
				case "PORT":
					port = node.InnerText.Trim();
					break;
				case "BAUD":
					baud = Utils.ParseInt(node.InnerText);
					break;
				case "VOLUMEDP":
					volumeDP = Utils.ParseInt(node.InnerText);
					break;
				case "DOLLARDP":
					amountDP = Utils.ParseInt(node.InnerText);
					break;
				case "PPUDP":
					priceDP = Utils.ParseInt(node.InnerText);
					break;
			}
		}

		// Positions are read after the channel fields so their decimal places default to the channel's.
		foreach (XmlNode node in channelConfiguration.ChildNodes)
		{
			if (node.Name.Trim().ToUpper() != "PUMPSETTINGS") continue;
			foreach (XmlNode position in node.ChildNodes)
			{
				if (position.Name.Trim().ToUpper() == "DISPENSER")
					dispensers.Add(new Dispenser(position, volumeDP, amountDP, priceDP));
			}
		}

		logfile = $"c{channelId}-{protocol}.log";
		dispensersDataFile = Program.JSON_DIRECTORY_NAME + Path.DirectorySeparatorChar + "c" + channelId + "dispensers.json";
	}

	/// <summary>
	/// Starts the pump side that the Protocol names; it polls this channel from its own thread.
	/// </summary>
	public void Start()
	{
		switch (protocol.ToUpper())
		{
			case "MECHANICAL":
				new Mechanical(this);
				break;
			case "NUOVOPIGNONE":
				new NuovoPignone(this);
				break;
			default:
				Utils.LogAndPrintMsg($"Dispenser channel {channelId}: protocol {protocol} has no pump side", Program.logfile);
				break;
		}
	}

	public IEnumerable<Dispenser> GetDispenserPollingSnapshot()
	{
		return dispensers;
	}

	/// <summary>
	/// A dispenser can be polled while the link is up. A lost link is opened again here at most
	/// every two seconds; until then the poll waits a little instead of spinning.
	/// </summary>
	public bool CanPoll(Dispenser d)
	{
		if (Connect()) return true;
		Thread.Sleep(200);
		return false;
	}

	public void QueueAddDispenser(int id)
	{
		lock (structureChanges) structureChanges.Enqueue((true, id));
	}

	public void QueueRemoveDispenser(int id)
	{
		lock (structureChanges) structureChanges.Enqueue((false, id));
	}

	/// <summary>
	/// Applies the queued log-ons and log-offs of positions between two polling passes.
	/// </summary>
	public void ProcessStructureChanges()
	{
		lock (structureChanges)
		{
			if (structureChanges.Count == 0) return;
			var list = new List<Dispenser>(dispensers);
			while (structureChanges.Count > 0)
			{
				var (add, id) = structureChanges.Dequeue();
				if (!add)
					list.RemoveAll(d => d.dispenserId == id);
				else if (!list.Exists(d => d.dispenserId == id))
					list.Add(new Dispenser(id, volumeDP, amountDP, priceDP));
			}
			dispensers = list;
		}
	}

	/// <summary>
	/// Writes the positions' state to the channel's JSON file when it has changed.
	/// </summary>
	public void StoreDispenserFiles()
	{
		try
		{
			string json = JsonConvert.SerializeObject(dispensers, Newtonsoft.Json.Formatting.Indented);
			if (json == lastStoredState) return;
			File.WriteAllText(dispensersDataFile, json);
			lastStoredState = json;
		}
		catch (Exception ex)
		{
			Utils.LogMsg("DispenserChannel-StoreDispenserFiles", logfile, ex);
		}
	}

	/// <summary>
	/// Sends one message and reads the reply: expectedRXLen bytes, or up to and including endByte
	/// when waitForByte is set. Returns null when no whole reply came in time.
	/// </summary>
	public byte[] sendMessage(byte[] cmd, out int respLen, bool ignoreLB, int expectedRXLen, bool waitForByte, byte endByte, TransportEnums.ResponseExpectation responseExpectation)
	{
		respLen = 0;
		lock (io)
		{
			if (!Connect()) return null;
			try
			{
				// A reply that came after its request's timeout, or is still on its way, is dropped
				// here until the link has been quiet for a slice, so the reply read below is this
				// request's own.
				while (Receive(20))
				{
				}
				rx.Clear();
				byte[] wire = engine.BuildTxFrame(cmd);
				stream.Write(wire, 0, wire.Length);
				if (responseExpectation == TransportEnums.ResponseExpectation.None) return null;

				var response = new List<byte>();
				DateTime deadline = DateTime.Now.AddMilliseconds(ResponseTimeoutMs);
				while (DateTime.Now < deadline)
				{
					while (rx.Count > 0)
					{
						byte b = rx.Dequeue();
						response.Add(b);
						if ((expectedRXLen > 0 && response.Count >= expectedRXLen) || (waitForByte && b == endByte))
						{
							respLen = response.Count;
							return response.ToArray();
						}
					}
					Receive(20);
				}
				return null;
			}
			catch (Exception ex)
			{
				Utils.LogMsg("DispenserChannel-sendMessage", logfile, ex);
				Disconnect();
				return null;
			}
		}
	}

	/// <summary>
	/// Returns the byte that follows a reply (its check byte), waiting for it.
	/// </summary>
	public byte[] TelnenoReadBytes(out int read, out bool valid)
	{
		read = 0;
		valid = false;
		lock (io)
		{
			if (stream == null) return null;
			try
			{
				DateTime deadline = DateTime.Now.AddMilliseconds(ResponseTimeoutMs);
				while (rx.Count == 0 && DateTime.Now < deadline)
				{
					Receive(20);
				}
				if (rx.Count == 0) return null;
				read = 1;
				valid = true;
				return new[] { rx.Dequeue() };
			}
			catch (Exception ex)
			{
				Utils.LogMsg("DispenserChannel-TelnenoReadBytes", logfile, ex);
				Disconnect();
				return null;
			}
		}
	}

	/// <summary>
	/// Ends the link for good when the program stops.
	/// </summary>
	public void Close()
	{
		lock (io)
		{
			closed = true;
			Disconnect();
		}
	}

	private bool Connect()
	{
		lock (io)
		{
			if (stream != null) return true;
			if (closed || (DateTime.Now - lastConnectAttempt).TotalMilliseconds < ReconnectIntervalMs) return false;
			lastConnectAttempt = DateTime.Now;
			try
			{
				if (commType == CommType.Serial)
				{
					serial = new SerialPort(port, baud);
					serial.Open();
					stream = serial.BaseStream;
				}
				else
				{
					tcp = new TcpClient();
					if (!tcp.ConnectAsync(ipAddress, Utils.ParseInt(port)).Wait(ReconnectIntervalMs))
						throw new TimeoutException($"no answer from {ipAddress}:{port}");
					stream = tcp.GetStream();
				}
				engine = new TelnenoProtocolEngine();
				engine.OnPlainByte += b => rx.Enqueue(b);
				engine.PrimeMode((byte)AlteRel.Telneno.TelnenoMode.NonEncrypted);
				Utils.LogMsg($"Dispenser channel {channelId} connected to {(commType == CommType.Serial ? port : ipAddress + ":" + port)}", logfile);
				return true;
			}
			catch (Exception ex)
			{
				Utils.LogMsg("DispenserChannel-Connect", logfile, ex);
				Disconnect();
				return false;
			}
		}
	}

	/// <summary>
	/// Feeds what the link has received within sliceMs into the Telneno engine; false when nothing came.
	/// </summary>
	private bool Receive(int sliceMs)
	{
		if (tcp != null && !tcp.Client.Poll(sliceMs * 1000, SelectMode.SelectRead)) return false;
		if (serial != null && serial.BytesToRead == 0)
		{
			Thread.Sleep(sliceMs);
			return false;
		}
		byte[] buffer = new byte[256];
		int n = stream.Read(buffer, 0, buffer.Length);
		if (n == 0) throw new IOException("link closed by the pump board");
		for (int i = 0; i < n; i++)
		{
			engine.FeedByte(buffer[i]);
		}
		return true;
	}

	private void Disconnect()
	{
		try { stream?.Dispose(); } catch { }
		try { tcp?.Dispose(); } catch { }
		try { serial?.Dispose(); } catch { }
		stream = null;
		tcp = null;
		serial = null;
		rx.Clear();
	}
}
