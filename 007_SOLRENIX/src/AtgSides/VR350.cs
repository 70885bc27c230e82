/*
 * Polls a tank gauge for inventory, deliveries, leak tests, alarms, status, profiles and CSLD
 * results, and writes the parsed values onto the ATGTank objects of one ATG model. The constructor
 * starts DoProcess, which repeats the queries in a fixed order with pauses while Program.active
 * holds. Each query goes through sendMessage and must come back containing char 3. The reply is
 * then cut from its command echo to the first "&&" and read left to right by slicing fixed-width
 * fields off the front. Exceptions are logged and reported as a false result instead of being
 * thrown.
 */
using SOLRENIX.Enums;
using SOLRENIX.Models;
using AlteRel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SOLRENIX.AtgSides
{
    /// <summary>
    /// Holds no state besides ATG, so every poll result lives on the model's tanks and is replaced
    /// by the next poll.
    /// </summary>
    public class VR350
    {
        /// <summary>
        /// Model shared by every method: it supplies the transport used by sendMessage, the tank
        /// list and the tank lookup, and the log file name.
        /// </summary>
        private SOLRENIX.Models.ATG ATG { get; set; }

        /// <summary>
        /// Stores the model and starts polling at once, so creating the object is enough to begin
        /// sending commands.
        /// </summary>
        public VR350(SOLRENIX.Models.ATG atg)
        {
            ATG = atg;
            // Not awaited: DoProcess runs synchronously until its first pending await, then the
            // constructor returns and the loop carries on as a detached task whose Task is
            // dropped.
            DoProcess();
        }

        /// <summary>
        /// One round waits through seven 10-second gaps plus the 30-second pause, 100 seconds in
        /// all. GetTankDeliveryReports adds about 2 seconds per tank, so with 4 tanks a query
        /// repeats after at least about 108 seconds plus reply times.
        /// </summary>
        public async Task DoProcess()
        {
            // Checked only at the top of a round, so clearing the flag stops polling only after
            // the current round and its pause finish.
            while (Program.active)
            {
                // The Get methods catch their own exceptions, so this handler only sees what
                // escapes them; when it does, the remaining queries of that round are skipped.
                try
                {
                    await GetTankInventory();
                    await Task.Delay(10000);
                    await GetTankDeliveryReports();
                    await Task.Delay(10000);
                    await GetLeakDetectReport();
                    await Task.Delay(10000);
                    await GetCurrentTankStatus();
                    await Task.Delay(10000);
                    await GetAlarmHistory();
                    await Task.Delay(10000);
                    await GetLeakTestHistory();
                    await Task.Delay(10000);
                    await GetTankProfile();
                    await Task.Delay(10000);
                    await GetCSLDResults();
                }
                catch (Exception ex)
                {
                    Utils.LogMsg("VR350-DoProcess", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                }
                // Outside the try so the pause follows failed rounds as well, which keeps a
                // repeating failure from spinning the loop.
                await Task.Delay(30000);
            }
        }

        /// <summary>
        /// Retrieves the latest acquired valid Continuous Statistical Leak Detection (CSLD) tests for each tank.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetCSLDResults()
        {
            try
            {
                // The reply is expected to echo this command text; the parse below searches for
                // the same text.
                string cmd = "i25100";
                string input = await sendMessage(cmd);

                // An empty reply, including the string.Empty that sendMessage returns after an
                // exception, is rejected with false and leaves every tank untouched. A reply
                // without char 3 is rejected the same way, and char 3 may sit anywhere in the
                // text.
                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    // Both searches take the first match. If the echo or "&&" is missing, or "&&"
                    // comes first, the Substring below throws and the catch returns false.
                    int ix0 = input.IndexOf("i25100");
                    int ix1 = input.IndexOf("&&");
                    
                    // Keeps the echo and the data and drops "&&" and everything after it.
                    input = input.Substring(ix0, ix1 - ix0);
                    // Skips 16 characters: the 6-character echo plus a 10-character header, the
                    // same width as the date GetTankInventory reads after its echo.
                    input = input.Substring(16);

                    // Each record is 4 characters, a 2-character tank id and a 2-character status,
                    // e.g. "0302" gives tank 3 status 2. A leftover of 1 to 3 characters makes
                    // Substring throw, and the method then returns false while records already
                    // applied stay applied.
                    while (input.Length > 0)
                    {
                        int tankid = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);
                        
                        // The enum cast accepts any number, so a status code the enum does not
                        // define is stored as its raw value.
                        CLSDResultStatus status = (CLSDResultStatus)Utils.HexStringToInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        // Records for ids the model does not know are consumed and discarded.
                        ATGTank? t = ATG.getATGTank(tankid);
                        if (t != null)
                        {
                            t.clsdresult = status;
                        }
                    }

                    // True also when the reply held no records after the header.
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetCSLDResults", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Retrieves the profile for each tank.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetTankProfile()
        {
            try
            {
                // Same framing as GetCSLDResults: a 16-character prefix, then 4-character records
                // of tank id and profile code, with the same first-match and throw-on-leftover
                // behaviour.
                string cmd = "i21700";
                string input = await sendMessage(cmd);

                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    int ix0 = input.IndexOf("i21700");
                    int ix1 = input.IndexOf("&&");

                    input = input.Substring(ix0, ix1 - ix0);
                    input = input.Substring(16);

                    while (input.Length > 0)
                    {
                        int tankid = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        TankProfiles tankProfile = (TankProfiles)Utils.HexStringToInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        ATGTank? tank = ATG.getATGTank(tankid);
                        if (tank != null)
                        {
                            tank.profile = tankProfile;
                        }
                    }
                }

                // Reached after a rejected reply as well as after parsing, so true here only means
                // nothing threw.
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetTankProfile", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Retrieves a history of all leak test reports.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetLeakTestHistory()
        {
            try
            {
                string cmd = "i20700";
                string input = await sendMessage(cmd);

                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    int ix0 = input.IndexOf("i20700");
                    int ix1 = input.IndexOf("&&");

                    input = input.Substring(ix0, ix1 - ix0);
                    input = input.Substring(16);

                    // Each tank block is a 2-character id, a 2-character report count, then count
                    // reports of 40 characters. Each report holds a 2-character type, a
                    // 2-character number, a 2-character test type, a 10-character date and three
                    // 8-character values, so a count of "02" makes the block 84 characters.
                    while (input.Length > 0)
                    {
                        int tankid = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        // Read with HexStringToInt, whereas GetAlarmHistory reads its count with
                        // ParseInt.
                        int numberOfLeakHistoryReports = Utils.HexStringToInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        // A new list per tank block, so a tank's history is replaced, not merged;
                        // a count of zero leaves the tank with an empty list.
                        List<ATGLeakTestHistoryReport> leakTestHistoryReports = new List<ATGLeakTestHistoryReport>();
                        for (int i = 0; i < numberOfLeakHistoryReports; i++)
                        {
                            TestReportTypes reportType = (TestReportTypes)Utils.HexStringToInt(input.Substring(0, 2));
                            input = input.Substring(2);

                            int leakHistoryNumber = Utils.ParseInt(input.Substring(0, 2));
                            input = input.Substring(2);

                            LeakTestTypes testType = (LeakTestTypes)Utils.HexStringToInt(input.Substring(0, 2));
                            input = input.Substring(2);

                            
                            // ConvertToDateTime returns null instead of throwing, so a bad date
                            // keeps the report with a null startTime and parsing continues.
                            DateTime? testDate = ConvertToDateTime(input.Substring(0, 10));
                            input = input.Substring(10);

                            decimal testDuration = Utils.Hex32toDec(input.Substring(0, 8));
                            input = input.Substring(8);

                            decimal testVolume = Utils.Hex32toDec(input.Substring(0, 8));
                            input = input.Substring(8);

                            decimal percentageOfFullVolume = Utils.Hex32toDec(input.Substring(0, 8));
                            input = input.Substring(8);

                            ATGLeakTestHistoryReport leakTestHistoryReport = new ATGLeakTestHistoryReport();
                            leakTestHistoryReport.testDuration = testDuration;
                            leakTestHistoryReport.leakreportType = reportType;
                            leakTestHistoryReport.leakHistoryNumber = leakHistoryNumber;
                            leakTestHistoryReport.startTime = testDate;
                            leakTestHistoryReport.testVolume = testVolume;
                            leakTestHistoryReport.leakTestType = testType;
                            leakTestHistoryReport.tankId = tankid;
                            leakTestHistoryReport.percentageOfFullVolume = percentageOfFullVolume;

                            leakTestHistoryReports.Add(leakTestHistoryReport);
                        }

                        // The list is built before the lookup, so an unknown tank id is fully
                        // parsed but nothing is stored.
                        ATGTank? tank = ATG.getATGTank(tankid);
                        if (tank != null)
                        {
                            tank.leakTestHistoryReports = leakTestHistoryReports;
                        }
                    }
                    return true;


                }
                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetLeakTestHistory", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Retrieves an alarm history for all tanks.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetAlarmHistory()
        {
            try
            {
                string cmd = "i20600";
                string input = await sendMessage(cmd);

                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    int ix0 = input.IndexOf("i20600");
                    int ix1 = input.IndexOf("&&");

                    input = input.Substring(ix0, ix1 - ix0);
                    input = input.Substring(16);

                    // Each tank block is a 2-character id, a 2-character count, then count entries
                    // of 14 characters, a 10-character date and a 4-character alarm code; a count
                    // of "03" gives a 46-character block.
                    while (input.Length > 0)
                    {

                        int tankid = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int numberOfAlarmHistoryReports = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        // Replaces the tank's alarm list wholesale on each poll, so entries absent
                        // from the latest reply are gone.
                        List<ATGAlarm> alarms = new List<ATGAlarm>();
                        for (int i = 0; i < numberOfAlarmHistoryReports; i++)
                        {
                            // A malformed date yields a null alarmTime rather than an exception.
                            DateTime? testDate = ConvertToDateTime(input.Substring(0, 10));
                            input = input.Substring(10);

                            AlarmTypes alarmType = (AlarmTypes)Utils.HexStringToInt(input.Substring(0, 4));
                            input = input.Substring(4);

                            ATGAlarm alarmHistory = new ATGAlarm();
                            alarmHistory.TankId = tankid;
                            alarmHistory.alarm = alarmType;
                            alarmHistory.alarmTime = testDate;
                            alarms.Add(alarmHistory);

                        }

                        ATGTank? tank = ATG.getATGTank(tankid);
                        if (tank != null)
                        {
                            tank.alarms = alarms;
                        }
                    }


                }
                // Returned after a rejected reply too, so only an exception produces false.
                return true;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetAlarmHistory", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Retrieves the current status for each tank.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetCurrentTankStatus()
        {
            try
            {
                string cmd = "i20500";
                string input = await sendMessage(cmd);

                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    int ix0 = input.IndexOf("i20500");
                    int ix1 = input.IndexOf("&&");

                    input = input.Substring(ix0, ix1 - ix0);
                    input = input.Substring(16);

                    // Records are 4 characters: a 2-character tank id and a 2-character status.
                    while (input.Length > 0)
                    {
                        int tankid = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        string status = input.Substring(0, 2);
                        input = input.Substring(2);

                        ATGTank? tank = ATG.getATGTank(tankid);
                        if (tank != null)
                        {
                            // A literal text comparison: only exactly "00" counts as normal, and
                            // any other pair, whatever its value, marks the tank as in alarm.
                            if (status == "00")
                            {
                                tank.alarmStatus = TankAlarmStatus.NORMAL;
                            }
                            else
                            {
                                tank.alarmStatus = TankAlarmStatus.ALARM;
                            }
                        }
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetCurrentTankStatus", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Retrieves a leak detect report for each tank.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetLeakDetectReport()
        {
            try
            {
                string cmd = "i20300";
                string input = await sendMessage(cmd);

                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    int ix0 = input.IndexOf("i20300");
                    int ix1 = input.IndexOf("&&");

                    input = input.Substring(ix0, ix1 - ix0);
                    input = input.Substring(16);

                    // Each tank block is a 2-character id, a 1-character product code, a
                    // 10-character date, a 2-character duration and a 2-character count. Count
                    // 8-character values follow, so a block is 19 + 8 × count characters.
                    while (input.Length > 0)
                    {
                        int tankid = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int productCode = Utils.ParseInt(input.Substring(0, 1));
                        input = input.Substring(1);

                        int year = 2000 + Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int month = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int day = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int hour = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int minute = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        // The two-digit year was offset by 2000. Unlike ConvertToDateTime, this
                        // constructor throws on an impossible date, which aborts the whole reply
                        // with false, though tanks already updated keep their new reports.
                        DateTime startingTime = new DateTime(year, month, day, hour, minute, 0);

                        int testDuration = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int numberOfHourlyChanges = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        decimal startingTemp = 0;
                        decimal endingTemp = 0;
                        decimal startingVolume = 0;
                        decimal endingVolume = 0;
                        decimal endingRate = 0;
                        List<decimal> hourlyChanges = new List<decimal>();
                        // Values are assigned by position: 0 starting temperature, 1 ending
                        // temperature, 2 starting volume, 3 ending rate, 4 ending volume, and
                        // every later one is an hourly change. A count of 07 fills all five named
                        // fields and adds two hourly changes; a count below 5 leaves the missing
                        // named fields at 0.
                        for (int i = 0; i < numberOfHourlyChanges; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    startingTemp = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 1:
                                    endingTemp = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 2:
                                    startingVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 3:
                                    endingRate = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 4:
                                    endingVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                default:
                                    hourlyChanges.Add(Utils.Hex32toDec(input.Substring(0, 8)));
                                    break;
                            }

                            // Advances past every value, including those routed into
                            // hourlyChanges, so the next tank block starts at the right place.
                            input = input.Substring(8);
                        }

                        // Only a known tank gets a report, and the new object replaces the
                        // previous one whole.
                        ATGTank? tank = ATG.getATGTank(tankid);
                        if (tank != null)
                        {
                            ATGTankLeakDetectReport report = new ATGTankLeakDetectReport();
                            report.TankId = tankid;
                            report.ProductCode = productCode;
                            report.startingVolume = startingVolume;
                            report.startingTime = startingTime;
                            report.endingRate = endingRate;
                            report.testDuration = testDuration;
                            report.startingTemp = startingTemp;
                            report.endingTemp = endingTemp;
                            report.hourlyChanges = hourlyChanges;
                            report.endingVolume = endingVolume;

                            tank.leakDetectReport = report;
                        }
                    }


                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetLeakDetectReport", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Retrieves the last tank delivery report for each tank.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetTankDeliveryReports()
        {
            // Starts true and is cleared only by an exception; a reply rejected by the char 3
            // check leaves it true and keeps the tank's previous deliveries.
            bool allRead = true;
            // Unlike the other queries, this one sends a separate command for each configured tank
            // instead of one command for all tanks.
            foreach (ATGTank tank in ATG.tanks)
            {
                try
                {
                    // The tank id is formatted to two digits, so tank 3 sends "i20203".
                    string cmd = "i202" + tank.Id.ToString("00");
                    string input = await sendMessage(cmd);

                    if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                    {
                        List<ATGTankDelivery> deliveries = new List<ATGTankDelivery>();

                        // Searches for the 4-character prefix only, then skips 6 characters, the
                        // whole echoed command.
                        int ix0 = input.IndexOf("i202");
                        int ix1 = input.IndexOf("&&");

                        input = input.Substring(ix0, ix1 - ix0);
                        input = input.Substring(6);

                        int year = 2000 + Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int month = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int day = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int hour = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int minute = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        // An impossible header date makes this constructor throw and fails this
                        // tank before any delivery is read.
                        DateTime startingTime = new DateTime(year, month, day, hour, minute, 0);
                        DateTime endingTime = DateTime.Now;

                        // Records follow: 2-character tank id, 1-character product code and
                        // 2-character delivery count, then per delivery a 10-character start, a
                        // 10-character end, a 2-character value count and count 8-character
                        // values. Every record in the reply goes into the list of the tank that
                        // was polled, whatever its own tank id field says.
                        while (input.Length > 0)
                        {

                            int tankid = Utils.ParseInt(input.Substring(0, 2));
                            input = input.Substring(2);

                            int productCode = Utils.ParseInt(input.Substring(0, 1));
                            input = input.Substring(1);

                            int numberOfDeliveries = Utils.ParseInt(input.Substring(0, 2));
                            input = input.Substring(2);

                            for (int i = 0; i < numberOfDeliveries; i++)
                            {
                                int startYear = 2000 + Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int startMonth = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int startDay = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int startHour = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int startMinute = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                DateTime deliveryStart = new DateTime(startYear, startMonth, startDay, startHour, startMinute, 0);

                                int endYear = 2000 + Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int endMonth = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int endDay = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int endHour = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                int endMinute = Utils.ParseInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                DateTime deliveryEnd = new DateTime(endYear, endMonth, endDay, endHour, endMinute, 0);

                                // Read with HexStringToInt, while the delivery count above uses
                                // ParseInt.
                                int numberOfVolumeReports = Utils.HexStringToInt(input.Substring(0, 2));
                                input = input.Substring(2);

                                decimal startingVolume = 0;
                                decimal endingVolume = 0;
                                decimal startingTCVolume = 0;
                                decimal endingTCVolume = 0;
                                decimal startingTemp = 0;
                                decimal endingTemp = 0;
                                decimal startingWater = 0;
                                decimal endingWater = 0;
                                decimal startingHeight = 0;
                                decimal endingHeight = 0;

                                // Positions 0 to 3 are the starting volume, TC volume, water and
                                // temperature, 4 to 7 the same four at the end, and 8 and 9 the
                                // starting and ending height. Positions from 10 on have no case
                                // and are skipped but still consumed. With a count of 08 both
                                // heights stay 0 and the delivery takes 22 + 64 = 86 characters.
                                for (int v = 0; v < numberOfVolumeReports; v++)
                                {
                                    switch (v)
                                    {
                                        case 0:
                                            startingVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 1:
                                            startingTCVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 2:
                                            startingWater = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 3:
                                            startingTemp = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 4:
                                            endingVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 5:
                                            endingTCVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 6:
                                            endingWater = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 7:
                                            endingTemp = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 8:
                                            startingHeight = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                        case 9:
                                            endingHeight = Utils.Hex32toDec(input.Substring(0, 8));
                                            break;
                                    }

                                    input = input.Substring(8);
                                }

                                ATGTankDelivery delivery = new()
                                {
                                    startingTime = deliveryStart,
                                    endingTime = deliveryEnd,
                                    TankId = tankid,
                                    ProductCode = productCode,
                                    startingVolume = startingVolume,
                                    endingVolume = endingVolume,
                                    startingTCVolume = startingTCVolume,
                                    endingTCVolume = endingTCVolume,
                                    startingWater = startingWater,
                                    endingWater = endingWater,
                                    startingTemp = startingTemp,
                                    endingTemp = endingTemp,
                                    startingHeight = startingHeight,
                                    endingHeight = endingHeight
                                };

                                deliveries.Add(delivery);
                            }
                        }

                        // Set only for an accepted reply; the list replaces the old one and is
                        // empty if no record followed the header.
                        tank.lastdeliverypoll = DateTime.Now;
                        tank.deliveries = deliveries;
                        Utils.LogMsg("I-> " + JsonConvert.SerializeObject(tank.deliveries, Formatting.Indented), ATG.logfile, null, 0, null, true, true, 25, "");
                    }
                    // Runs after every tank, even when its reply was rejected. A site with N tanks
                    // spends about 2 × N seconds in this method.
                    await Task.Delay(2000); // Wait 2 seconds between tanks
                }
                catch (Exception ex)
                {
                    // A reply that cannot be parsed fails only its own tank.
                    Utils.LogMsg("VR350-GetTankDeliveryReport", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                    // The 2-second delay inside the try is skipped on this path, so the next tank
                    // is polled at once.
                    allRead = false;
                }
            }

            return allRead;
        }

        /// <summary>
        /// Retrieves the current tank inventory for all tanks.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> GetTankInventory()
        {
            try
            {
                string cmd = "i20100";
                string input = await sendMessage(cmd);

                if (input != null && input.Length > 0 && input.Contains(Convert.ToChar(3)))
                {
                    // Searches only for "i201" and takes the first match. The year is read at
                    // index 6, after the 6-character echo, and cutting 8 characters removes both
                    // the echo and the year.
                    int ix0 = input.IndexOf("i201");
                    int ix1 = input.IndexOf("&&");

                    input = input.Substring(ix0, ix1 - ix0);

                    int year = 2000 + Utils.ParseInt(input.Substring(6, 2));
                    input = input.Substring(8);

                    int month = Utils.ParseInt(input.Substring(0, 2));
                    input = input.Substring(2);

                    int day = Utils.ParseInt(input.Substring(0, 2));
                    input = input.Substring(2);

                    int hour = Utils.ParseInt(input.Substring(0, 2));
                    input = input.Substring(2);

                    int minute = Utils.ParseInt(input.Substring(0, 2));
                    input = input.Substring(2);

                    // Impossible values make the constructor throw, and the whole reply is
                    // rejected with false before any tank is updated.
                    DateTime inventoryTime = new DateTime(year, month, day, hour, minute, 0);
                    // One timestamp for the whole reply, so every tank updated by it gets the same
                    // lastpoll.
                    DateTime lastPoll = DateTime.Now;

                    // Each tank block is a 2-character id, a 1-character product code, 4 status
                    // characters and a 2-character count, then count 8-character values, so 9 + 8
                    // × count characters.
                    while (input.Length > 0)
                    {
                        int TankID = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        int ProductCode = Utils.ParseInt(input.Substring(0, 1));
                        input = input.Substring(1);

                        // The 4 status characters are expanded to a binary string and the
                        // characters at indexes 15, 14 and 13 are read; for a 16-digit string
                        // these are its last three digits. Each of the three lines repeats the
                        // conversion on the same 4 characters.
                        bool bTankIsShut = Utils.ParseBoolean(Utils.HexStringToBinaryString(input.Substring(0, 4)).Substring(15, 1));
                        bool bStatusError = Utils.ParseBoolean(Utils.HexStringToBinaryString(input.Substring(0, 4)).Substring(14, 1));
                        bool bValueError = Utils.ParseBoolean(Utils.HexStringToBinaryString(input.Substring(0, 4)).Substring(13, 1));
                        input = input.Substring(4);

                        int numberOfData = Utils.ParseInt(input.Substring(0, 2));
                        input = input.Substring(2);

                        decimal tankVolume = 0;
                        decimal tcVolume = 0;
                        decimal ullage = 0;
                        decimal height = 0;
                        decimal water = 0;
                        decimal temp = 0;
                        decimal watervol = 0;

                        // Positions 0 to 6 map to volume, TC volume, ullage, height, water,
                        // temperature and water volume; later positions are consumed but ignored.
                        // A field whose position is absent is written to the tank as 0,
                        // overwriting its previous value.
                        for (int i = 0; i < numberOfData; i++)
                        {
                            switch (i)
                            {
                                case 0:
                                    tankVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 1:
                                    tcVolume = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 2:
                                    ullage = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 3:
                                    height = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 4:
                                    water = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 5:
                                    temp = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                                case 6:
                                    watervol = Utils.Hex32toDec(input.Substring(0, 8));
                                    break;
                            }

                            input = input.Substring(8);
                        }

                        ATGTank? tank = ATG.getATGTank(TankID);
                        if (tank != null)
                        {
                            tank.ullage = ullage;
                            tank.height = height;
                            tank.water = water;
                            tank.temp = temp;
                            tank.watervol = watervol;
                            tank.inventorytc = tcVolume;
                            tank.inventory = tankVolume;
                            tank.lastpoll = lastPoll;
                        }

                        // Runs for every record; when the tank id matched nothing, tank is null
                        // and the logged JSON is null.
                        Utils.LogMsg("I-> " + JsonConvert.SerializeObject(tank, Formatting.Indented), ATG.logfile, null, 0, null, true, true, 25, "");
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-GetTankInventory", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return false;
            }
        }

        /// <summary>
        /// Sends a command to the ATG.
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public async Task<string> sendMessage(string cmd)
        {
            try
            {
                // Any exception from the transport is logged and turned into string.Empty, which
                // each caller rejects with its length check instead of parsing it.
                return await ATG.sendMessage(cmd);
            }
            catch (Exception ex)
            {
                Utils.LogMsg("VR350-sendMessage", ATG.logfile, ex, 0, null, true, true, 25, General.version);
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses a 10-digit text as two-digit year offset by 2000, month, day, hour and minute,
        /// with seconds set to 0. It returns null for null, blank or wrong-length input and,
        /// through the catch, for non-numeric pairs or an impossible value such as month 13, so it
        /// never throws.
        /// </summary>
        public static DateTime? ConvertToDateTime(string input)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(input) || input.Length != 10)
                    return null;

                int year = int.Parse(input.Substring(0, 2)) + 2000;
                int month = int.Parse(input.Substring(2, 2));
                int day = int.Parse(input.Substring(4, 2));
                int hour = int.Parse(input.Substring(6, 2));
                int minute = int.Parse(input.Substring(8, 2));

                return new DateTime(year, month, day, hour, minute, 0);
            }
            catch (Exception)
            {
                return null; // conversion failed
            }
        }
    }
}
