/*
 * Records one tank alarm and its time. The alarm type is serialized to JSON by name.
 */
using SOLRENIX.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SOLRENIX.Models
{
	public class ATGAlarm
	{
		public int TankId { get; set; }
		public DateTime? alarmTime { get; set; }

		[JsonConverter(typeof(StringEnumConverter))]
		public AlarmTypes? alarm { get; set; }
	}
}
