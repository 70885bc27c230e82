/*
 * Polls each dispenser in the channel's snapshot on a background thread started by the
 * constructor. While Program.active is true it runs the price, totals, queued-command,
 * authorization, drive-away, stop and end-of-transaction steps in that order. After most steps the
 * turn ends early if the dispenser's LoggedOn flag is false; nothing in this class sets that flag,
 * so it reflects what other code wrote. The queued-command step changes dispenser flags, and the
 * other steps read them and log events. After each pass the channel applies its structure changes.
 */
using SOLRENIX.Enums;
using SOLRENIX.Models;
using AlteRel;
using System;
using System.Threading;

namespace SOLRENIX.PumpSides
{
    public class NuovoPignone
    {
        /// <summary>
        /// When null, the polling loop returns and every step returns at once.
        /// </summary>
        DispenserChannel channel { get; set; }
        Thread? refreshThread;

        public NuovoPignone(DispenserChannel channel)
        {
            this.channel = channel;

            startRefreshThread();
        }

        void startRefreshThread()
        {
            refreshThread = new Thread(DoProcess);
            refreshThread.Start();
        }

        private void DoProcess()
        {
            while (Program.active)
            {
                if (channel == null)
                {
                    return;
                }

                foreach (Dispenser d in channel.GetDispenserPollingSnapshot())
                {
                    SendPrices(d);
                    
                    if (d.LoggedOn == false)
                    {
                        continue;
                    }

                    GetTotals(d);
                    if (d.LoggedOn == false)
                    {
                        continue;
                    }

                    ExecutePendingCommands(d);
                    if (d.LoggedOn == false)
                    {
                        continue;
                    }

                    // Drive-away runs straight after the authorization step, with no LoggedOn
                    // check between them.
                    CheckAuthStatus(d);
                    CheckDriveAway(d);
                    
                    if (d.LoggedOn == false)
                    {
                        continue;
                    }

                    CheckStopStatus(d);
                    if (d.LoggedOn == false)
                    {
                        continue;
                    }

                    CheckEndOfTransaction(d);
                }
                channel.ProcessStructureChanges();
            }
        }

        /// <summary>
        /// Takes at most one command per call. A DEAUTHORIZE that arrives while fuel flows is
        /// dequeued and dropped, not kept for later, so the authorization stays enabled. The
        /// command is used without a null check, so a null entry throws and is only logged.
        /// Authorization stores payment type, preset amount, volume and release token, but no hose
        /// or preset type.
        /// </summary>
        private void ExecutePendingCommands(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                if (d.pendingcommands.Count > 0)
                {
                    DispenserCommand c = d.pendingcommands.Dequeue();

                    switch (c.commandtype)
                    {
                        case DispenserCommandType.AUTHORIZE:
                            d.Authorization_MOPType = c.MOPType;
                            d.PresetAmount = c.AuthAmount;
                            d.PresetVolume = c.AuthVolume;
                            d.CurrentReleaseToken = c.ReleaseToken;
                            d.Authorization_Enabled = true;
                            d.Authorization_Received = false;
                            CommonLogging.LogDispenserEvent(DispenserLogEvent.AUTHRECEIVED, d, channel.logfile);
                            break;
                        case DispenserCommandType.STOP:
                            d.Stopped_Enabled = true;
                            CommonLogging.LogDispenserEvent(DispenserLogEvent.STOPRECEIVED, d, channel.logfile);
                            break;
                        case DispenserCommandType.RESUME:
                            d.Stopped_Enabled = false;
                            CommonLogging.LogDispenserEvent(DispenserLogEvent.RESUMERECEIVED, d, channel.logfile);
                            break;
                        case DispenserCommandType.DEAUTHORIZE:
                            if (d.FuelFlowing) //previous anomoly with temporary deauth then reauth
                            {
                                break;
                            }
                            d.Authorization_Enabled = false;
                            d.Authorization_Received = false;
                            CommonLogging.LogDispenserEvent(DispenserLogEvent.DEAUTHRECEIVED, d, channel.logfile);
                            break;
                        case DispenserCommandType.PAYOUT:
                            //clear all authorizations and sales
                            d.SaleReady = false;
                            d.FuelFlowing = false;
                            d.Authorization_Enabled = false;
                            d.Authorization_Received = false;
                            d.Armed = false;
                            CommonLogging.LogDispenserEvent(DispenserLogEvent.PAYOUTRECEIVED, d, channel.logfile);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged only when the channel has a log file; otherwise they are
                // dropped.
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-ExecutePendingCommands", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }

        /// <summary>
        /// Logs ENDOFTRANSACTIONDETECTED on every pass while SaleReadyFromDispenser is true, since
        /// this class never clears that flag.
        /// </summary>
        void CheckEndOfTransaction(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                GetStatus(d);
                if (d.SaleReadyFromDispenser)
                {
                    CommonLogging.LogDispenserEvent(DispenserLogEvent.ENDOFTRANSACTIONDETECTED, d, channel.logfile);
                }
            }
            catch (Exception ex)
            {
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-CheckEndOfTransaction", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }

        /// <summary>
        /// When Stopped and Stopped_Enabled differ, logs a stop or resume event with empty command
        /// and status text. Neither flag is changed here, so the event repeats on each pass until
        /// other code brings them into line.
        /// </summary>
        void CheckStopStatus(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                GetStatus(d);

                if (d.Stopped != d.Stopped_Enabled)
                {
                    string response = string.Empty;
                    string cmd = "";

                    if (d.Stopped_Enabled)
                    {
                        // operator has requested to stop the dispenser
                        CommonLogging.LogDispenserEvent(DispenserLogEvent.STOPSENT, d, channel.logfile, response, cmd);
                    }
                    else
                    {
                        // operator has requested to resume (unstop) the dispenser
                        CommonLogging.LogDispenserEvent(DispenserLogEvent.RESUMESENT, d, channel.logfile, response, cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-CheckStopStatus", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }

        /// <summary>
        /// Logs FLOWDETECTED on every pass while fuel flows, and DRIVEAWAYDETECTED on every pass
        /// while the flag is true, not only on its first change. DriveAway is true once the amount
        /// has been unchanged for more than General.DRIVEAWAY_SECONDS while flowing; this class
        /// never updates lastSaleAmountChange.
        /// </summary>
        void CheckDriveAway(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                if (d.FuelFlowing)
                {
                    CommonLogging.LogDispenserEvent(DispenserLogEvent.FLOWDETECTED, d, channel.logfile);
                }

                TimeSpan ts = DateTime.Now.Subtract(d.lastSaleAmountChange);
                d.DriveAway = (ts.TotalSeconds > General.DRIVEAWAY_SECONDS && d.FuelFlowing);

                if (d.DriveAway)
                {
                    CommonLogging.LogDispenserEvent(DispenserLogEvent.DRIVEAWAYDETECTED, d, channel.logfile);
                }
            }
            catch (Exception ex)
            {
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-CheckDriveAway", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }

        void CheckAuthStatus(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                GetStatus(d);
            }
            catch (Exception ex)
            {
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-CheckAuthStatus", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }

        private void GetStatus(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }
        }

        private void SendPrices(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }

            try
            {
                GetStatus(d);
                // Returns early while an authorization is enabled, the pump is armed or flowing,
                // or the dispenser is logged off.
                if ((d.Authorization_Enabled == true) || (d.Armed == true) || (d.FuelFlowing == true) || (d.LoggedOn == false))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-SendPrices", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }

        private void GetTotals(Dispenser d)
        {
            if (channel == null)
            {
                return;
            }
            try
            {
                if (d.LoggedOn == false)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                if (channel.logfile != null)
                {
                    AlteRel.Utils.LogMsg("NuovoPignone-GetTotals", channel.logfile, ex, 0, DateTime.Now, true, true, LogLevel.INFO, General.version);
                }
            }
        }
    }
}
