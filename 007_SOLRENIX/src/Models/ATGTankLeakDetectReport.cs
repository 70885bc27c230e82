/*
 * Describes one leak detection test on a tank: start time, duration, start and end temperatures
 * and volumes, and the ending rate. hourlyChanges stays null until assigned.
 */
using SOLRENIX.AtgSides;
using SOLRENIX.Models;
using System;
using System.Collections.Generic;

namespace SOLRENIX.Models
{
	public class ATGTankLeakDetectReport
	{
		public int TankId { get; set; }
		public int ProductCode { get; set; }
		public DateTime? startingTime { get; set; }
		public int testDuration { get; set; }
		public decimal startingTemp { get; set; }
		public decimal endingTemp { get; set; }
		public decimal startingVolume { get; set; }
		public decimal endingVolume { get; set; }
		public decimal endingRate { get; set; } // Average rate of change over the test duration
		public List<decimal> hourlyChanges { get; set; }
	}
}
