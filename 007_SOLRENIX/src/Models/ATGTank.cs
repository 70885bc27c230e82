using System.Xml;
using SOLRENIX.Enums;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using AlteRel;

namespace SOLRENIX.Models
{
	// ATGTank Model for internal system use
	public class ATGTank
	{
		public int Id { get; set; }
		public decimal Capacity => ullage + inventory;  // Read-only Capacity property
		public decimal inventory { get; set; }
		public decimal inventorytc { get; set; }        // Temperature corrected inventory
		public decimal ullage { get; set; }             
		public decimal height { get; set; }             
		public decimal water { get; set; }              
		public decimal temp { get; set; }			

		public decimal watervol { get; set; }		    
		public DateTime? lastpoll {  get; set; }         // Last time the tank was polled
		public DateTime? lastdeliverypoll { get; set; }  // Last time the delivery was polled

		[JsonIgnore]
		public ATG atg { get; set; } // Reference to the ATG instance that owns this tank

		public List<ATGTankDelivery> deliveries { get; set; }  // Array of tank deliveries
		public ATGTankLeakDetectReport leakDetectReport { get; set; }   // Leak detect report 

		public List<ATGAlarm> alarms { get; set; }   // Array of alarms	

		public List<ATGLeakTestHistoryReport> leakTestHistoryReports { get; set; }    // Array of leak test history reports		

		[JsonConverter(typeof(StringEnumConverter))]
		public TankProfiles? profile { get; set; } // Tank profile (e.g., one point, linear)

		[JsonConverter(typeof(StringEnumConverter))]
		public CLSDResultStatus? clsdresult { get; set; } // Continuous statistical leak detection (CSLD) result status (e.g., current, pass, fail)

		[JsonConverter(typeof(StringEnumConverter))]
		public TankAlarmStatus? alarmStatus { get; set; }


		public ATGTank(XmlNode setting, ATG atg)
		{ 
			
			this.atg = atg;

			LoadSettings(setting);
		}

		private void LoadSettings(XmlNode setting)
		{
			try
			{
				if (setting == null)
					return;

				if (setting.Name.Equals("tank", StringComparison.OrdinalIgnoreCase))
				{
					XmlAttribute idAttr = setting.Attributes?["ID"] ?? setting.Attributes?["id"] ?? setting.Attributes?["iD"] ?? setting.Attributes?["Id"];
					if (idAttr != null)
						Id = Utils.ParseInt(idAttr.Value);
				}
			}
			catch (Exception ex)
			{
				Utils.LogMsg("Tank-LoadSettings", atg?.logfile, ex);
			}
		}

		}
}
