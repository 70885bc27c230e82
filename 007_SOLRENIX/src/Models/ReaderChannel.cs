/*
 * Builds a card reader channel from its XML node. The constructor is private, so CreateAsync is
 * the only way in. It loads the settings, derives file names from the channel id and protocol,
 * then creates the protocol side. It returns null when loading fails or side creation throws, so
 * callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml;

using SOLRENIX.Enums;

using SOLRENIX.Models;
using AlteRel;

namespace SOLRENIX.Models;

public class ReaderChannel
{
	public ReaderProtocol readerProtocol { get; set; }
	public string logfile { get; set; }
	public string errLogFile { get; set; }

	private string readersDataFile { get; set; }

	private int? baud { get; set; }
	private Parity? parity { get; set; }
	private int? stopBits { get; set; }
	private int? dataBits { get; set; }

	public string port { get; set; } = string.Empty;
	public int channelId { get; set; } = 0;
	public string ethernetAddress { get; set; } = string.Empty;
	public CommType commType { get; set; } = CommType.Ethernet;
	public string ipAddress { get; set; } = string.Empty;

	public List<ReaderDevice> ReaderDevices { get; set; } = new List<ReaderDevice>();

	// the TLS server certificate (PKCS#12) of the reader port and its password
	public string certificateFile { get; set; } = Path.Combine(AppContext.BaseDirectory, "conexxus.pfx");
	/// <summary>
	/// Stays empty unless a CERTIFICATEPASSWORD element is present. certificateFile keeps
	/// conexxus.pfx in the application folder unless CERTIFICATE overrides it.
	/// </summary>
	public string certificatePassword { get; set; } = string.Empty;
	public SOLRENIX.ReaderSides.Conexxus? readerSide { get; private set; }

	private ReaderChannel()
	{

	}

	public static async Task<ReaderChannel?> CreateAsync(XmlNode channelConfiguration)
	{
		ReaderChannel rc = new ReaderChannel();

		if (!rc.LoadChannelConfiguration(channelConfiguration)) return null;
		AlteRel.Utils.LogAndPrintMsg($"Reader channel successfully created (Channel {rc.channelId} {rc.readerProtocol})", Program.logfile);

		// Example: channel 2 gives c2readers.json under Program.JSON_DIRECTORY_NAME, and protocol
		// CONEXXUS gives c2-CONEXXUS.log and c2-CONEXXUS-err.log.
		rc.readersDataFile = Program.JSON_DIRECTORY_NAME + Path.DirectorySeparatorChar + "c" + rc.channelId + "readers.json";

		rc.logfile = $"c{rc.channelId}-{rc.readerProtocol}.log";
		rc.errLogFile = $"c{rc.channelId}-{rc.readerProtocol}-err.log";

		string threadName = "ReaderChannel initReaderSide";
		AlteRel.Utils.LogThreadCreation(threadName);

		try
		{
			await rc.initReaderSideAsync();
		}
		catch (Exception ex)
		{
			AlteRel.Utils.LogMsg("ReaderChannel-initReaderSide", rc.logfile, ex);
			rc = null;
		}

		AlteRel.Utils.LogThreadDeletion(threadName);
		
		return rc;
	}

	private bool LoadChannelConfiguration(XmlNode channelConfiguration)
	{
		try
		{
			foreach (XmlNode node in channelConfiguration.ChildNodes)
			{
				switch (node.Name.ToUpper())
				{
					case "CHANNELID":
						// Convert.ToInt32 throws on non-numeric text, which fails the whole load
						// and makes CreateAsync return null. Without this element the id stays 0.
						channelId=Convert.ToInt32(node.InnerText);
						break;
					
					case "PROTOCOL":
						if (Enum.TryParse<ReaderProtocol>(node.InnerText, true, out var rp))
							readerProtocol = rp;
						break;
					case "COMMTYPE":
						if (Enum.TryParse<CommType>(node.InnerText, true, out var ct))
							commType = ct;
						break;
					case "PORT":
						port = node.InnerText;
						break;
					case "IPADDRESS":
						ipAddress = node.InnerText;
						break;
					case "BAUD":
						baud = AlteRel.Utils.ParseInt(node.InnerText);
						break;
					case "STOPBITS":
						stopBits = AlteRel.Utils.ParseInt(node.InnerText);
						break;
					case "DATABITS":
						dataBits = AlteRel.Utils.ParseInt(node.InnerText);
						break;
					case "CERTIFICATE":
						certificateFile = node.InnerText;
						break;
					case "CERTIFICATEPASSWORD":
						certificatePassword = node.InnerText;
						break;
					case "PARITY":
						// Parity names parse ignoring case. An unknown name leaves parity null and
						// does not fail the load.
						if (Enum.TryParse<Parity>(node.InnerText, true, out var pm))
							parity = pm;
						break;
				}
			}

			return true;
		}
		catch (Exception ex)
		{
			AlteRel.Utils.LogAndPrintMsg("DispenserChannel-LoadChannelConfiguration", Program.logfile, ex);
			return false;
		}
	}

	private async Task initReaderSideAsync()
	{
		// Only CONEXXUS creates a side, passing this channel. Any other protocol leaves readerSide
		// null, and CreateAsync still returns the channel.
		switch (readerProtocol)
		{
			case ReaderProtocol.CONEXXUS:
				readerSide = new SOLRENIX.ReaderSides.Conexxus(this);
				break;
		}
	}
}
