/*
 * Holds one entry of a tank's leak test history: report type, history number, test type, start,
 * duration and volumes. Both enums serialize to JSON as names, and startTime may be null.
 */
using SOLRENIX.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SOLRENIX.Models
{
	public class ATGLeakTestHistoryReport
	{
		public int tankId { get; set; }

		[JsonConverter(typeof(StringEnumConverter))]
		public TestReportTypes leakreportType { get; set; }
		public int leakHistoryNumber { get; set; }

		[JsonConverter(typeof(StringEnumConverter))]
		public LeakTestTypes leakTestType { get; set; }
		public DateTime? startTime { get; set; }
		public decimal testDuration { get; set; }
		public decimal testVolume { get; set; }
		public decimal percentageOfFullVolume { get; set; }
	}
}
