/*
 * Polls mechanical pump controller boards over the channel on a background thread started by the
 * constructor. It takes one dispenser at a time from the channel's polling snapshot while
 * Program.active stays true. Each turn opens with a status query, then runs the price, totals,
 * queued-command, authorization, drive-away, stop and end-of-transaction steps in that order. It
 * queries status again after any step that reports it acted, and drops the rest of the turn once
 * the dispenser is no longer logged on. Queued commands only set desired flags on the shared
 * Dispenser, and the later steps compare those with the state parsed from status replies to decide
 * what to send. sendMessage frames every command with the dispenser number and a checksum, and the
 * first character of the stored version string selects board-specific behaviour.
 */
using SOLRENIX.Enums;
using SOLRENIX.Models;
using AlteRel;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLRENIX.PumpSides
{
    public class Mechanical
    {
        /// <summary>
        /// Compared with the first character of MechanicalVersion: hybrid boards get hose-numbered
        /// authorize and price commands and may keep several hoses, every other board is trimmed to
        /// hose 1, and the 'M' and 'E' boards also have no totals query.
        /// </summary>
        const char HYBRID_MULTI_PUMP_BOARD_TEST = 'H';
        const char MECHANICAL_BOARD_TEST = 'M';
        const char EMR3_BOARD_TEST = 'E';

        /// <summary>
        /// When null, the polling thread returns before its loop and every step returns at once
        /// without touching the dispenser.
        /// </summary>
        DispenserChannel channel { get; set; }
        Thread refreshThread;
        /// <summary>
        /// Polling starts as soon as the object is built; the loop runs while Program.active is
        /// true and the class offers no other way to stop it.
        /// </summary>
        public Mechanical(DispenserChannel channel)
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
            if (channel == null)
            {
                return;
            }

            // Every dispenser starts logged off, so its first acknowledged status query goes
            // through the login branch in GetStatus, which clears the version and resets the
            // payment type to credit.
            foreach (Dispenser d in channel.GetDispenserPollingSnapshot())
            {
                d.LoggedOn = false;  
            }

            while (Program.active)
            {
                foreach (Dispenser d in channel.GetDispenserPollingSnapshot())
                {
                    // Dispensers the channel declines to poll this pass are skipped entirely, with
                    // no status query.
                    if (!channel.CanPoll(d))
                        continue;

                    // The first check always sends a status query; the later checks send one only
                    // when the preceding step reports that it acted, and otherwise reuse the
                    // LoggedOn value already held.
                    if (IsLoggedOn(d, true))
                    {
                        // GetStatus empties the version on every fresh login, so the version is
                        // read again after each reconnection before the board-specific steps use
                        // its first character.
                        if (d.LoggedOn && d.MechanicalVersion == "")
                        {
                            GetVersion(d);
                        }

                        SendPrices(d, out bool actionsPerformed);
                        if (IsLoggedOn(d, actionsPerformed))
                        {
                            GetTotals(d, out actionsPerformed);
                            if (IsLoggedOn(d, actionsPerformed))
                            {
                                ExecutePendingCommands(d, out actionsPerformed);
                                if (IsLoggedOn(d, actionsPerformed))
                                {
                                    CheckAuthStatus(d, out actionsPerformed);
                                    if (IsLoggedOn(d, actionsPerformed))
                                    {
                                        // The drive-away result goes into a separate variable and
                                        // never causes a status query; CheckStopStatus leaves its
                                        // own result false on every path, so the
                                        // end-of-transaction check uses the LoggedOn value already
                                        // held.
                                        CheckDriveAway(d, out bool otherActionsPerformed);
                                        CheckStopStatus(d, out actionsPerformed);
                                        if (IsLoggedOn(d, actionsPerformed))
                                        {
                                            CheckEndOfTransaction(d, out otherActionsPerformed);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Runs once per full pass, after every dispenser in the snapshot has had its turn;
                // the next pass takes a new snapshot.
                channel.ProcessStructureChanges();
            }
        }

        /// <summary>
        /// GetStatus is the only place in this class that sets LoggedOn true, and it sets it false
        /// on a missing ack or any exception while parsing, so with getStatus true the result
        /// reflects the latest query.
        /// </summary>
        private bool IsLoggedOn(Dispenser d, bool getStatus)
        {
            if (getStatus)
            {
                GetStatus(d);
            }
            return d.LoggedOn;
        }

        /// <summary>
        /// Takes at most one queued command per call, so three queued commands need three passes.
        /// It only writes desired-state fields; CheckAuthStatus and CheckStopStatus turn them into
        /// pump messages later. Any dequeued command sets actionsPerformed, which makes the caller
        /// query status before the next step.
        /// </summary>
        private void ExecutePendingCommands(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;
            if (channel == null)
            {
                return;
            }

            try
            {
                if (d.pendingcommands.Count > 0)
                {
                    DispenserCommand c = d.pendingcommands.Dequeue();
                    if (c == null)
                    {
                        return; //none received
                    }
                    actionsPerformed = true;
                    switch (c.commandtype)
                    {
                        // The hose, preset and payment fields stored here are what CheckAuthStatus
                        // reads to build the authorize command.
                        case DispenserCommandType.AUTHORIZE:
                            d.Authorization_MOPType = c.MOPType;
                            d.PresetAmount = c.AuthAmount;
                            d.PresetVolume = c.AuthVolume;
                            d.CurrentReleaseToken = c.ReleaseToken;
                            d.Authorization_Hose = c.AuthHose;
                            d.PresetType = c.PresetType;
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
                        // Setting Deauthorize stops CheckStopStatus from sending a resume; with
                        // Authorization_Enabled false and the pump armed, CheckAuthStatus sends
                        // the deauthorizing "S".
                        case DispenserCommandType.DEAUTHORIZE:
                            d.Authorization_Enabled = false;
                            d.Authorization_Received = false;
                            d.Deauthorize = true;
                            CommonLogging.LogDispenserEvent(DispenserLogEvent.DEAUTHRECEIVED, d, channel.logfile);
                            break;
                        // This branch only changes local flags and sends nothing; Armed stays
                        // false until a status reply of 'A' or 'F' sets it again.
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
                WriteLog("Mechanical-ExecutePendingCommands", ex);
            }
        }

        /// <summary>
        /// Acts once a 'C' status reply has set SaleReadyFromDispenser. The flag is cleared and the
        /// sale state settled before "C" is sent, so a missing ack is only logged; a later 'C'
        /// reply sets the flag again and the step repeats. Example: amount 0.00 and volume 0.000
        /// give SaleReady false, and no hose totals are flagged for reading.
        /// </summary>
        void CheckEndOfTransaction(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;
            if (channel == null)
            {
                return;
            }

            try
            {
                if (d.SaleReadyFromDispenser)
                {
                    actionsPerformed = true;

                    CommonLogging.LogDispenserEvent(DispenserLogEvent.ENDOFTRANSACTIONDETECTED, d, channel.logfile);

                    // a sale with neither amount nor volume has nothing to be paid
                    bool saleHasActivity = d.SaleAmount != 0 || d.SaleVolume != 0;

                    d.SaleReadyFromDispenser = false;

                    d.SaleReady = saleHasActivity;
                    d.ApplyEndOfTransactionAuthorizationPolicy(saleHasActivity);
                    d.Stopped_Enabled = false;
                    // the sale moved the pump's totals, so they are read again
                    if (saleHasActivity) d.hoses.ForEach(h => h.getTotals = true);

                    string status = sendMessage("C", out bool payoutAck, out string cmd, d);
                    if (!payoutAck)
                    {
                        WriteLog("Mechanical - failed to clear sale complete bit at payout");
                        return;
                    }

                    CommonLogging.LogDispenserEvent(DispenserLogEvent.PAYOUTSENT, d, channel.logfile, cmd, status);
                }
            }
            catch (Exception ex)
            {
                WriteLog("Mechanical-CheckEndOfTransaction", ex);
            }
        }

        /// <summary>
        /// Sends only when Stopped_Enabled differs from Stopped; a stop updates Stopped at once, so
        /// it is not repeated on the next pass.
        /// </summary>
        void CheckStopStatus(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;
            if (channel == null)
            {
                return;
            }

            try
            {
                if (d.Stopped != d.Stopped_Enabled)
                {
                    if (d.Stopped_Enabled)
                    {
                        // operator has requested to stop the dispenser
                        string status = sendMessage("S", out bool stopAck, out string cmd, d);
                        // Stopped and FuelFlowing are updated even without an ack; the failure is
                        // only logged.
                        if (!stopAck)
                        {
                            WriteLog("Mechanical - Failed to stop dispenser " + d.dispenserId.ToString());
                        }
                        d.Stopped = true;
                        d.FuelFlowing = false;

                        CommonLogging.LogDispenserEvent(DispenserLogEvent.STOPSENT, d, channel.logfile, cmd, status);
                    }
                    else
                    {
                        // operator has requested to resume (unstop) the dispenser
                        // before sending unstop check to make sure we are not deauthorizing

                        if (!d.Deauthorize && d.MechanicalVersion[0] == HYBRID_MULTI_PUMP_BOARD_TEST)
                        {
                            string status = sendMessage("R", out bool resumeAck, out string cmd, d);
                            if (!resumeAck)
                            {
                                WriteLog("Mechanical - Failed to resume dispenser " + d.dispenserId.ToString());
                            }
                            d.Stopped = false;
                            d.FuelFlowing = true;

                            CommonLogging.LogDispenserEvent(DispenserLogEvent.RESUMESENT, d, channel.logfile, cmd, status);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Mechanical-CheckStopStatus", ex);
            }
        }

        /// <summary>
        /// DriveAway is true when fuel is flowing but the sale amount has not changed for longer
        /// than General.DRIVEAWAY_SECONDS; GetStatus resets lastSaleAmountChange whenever the
        /// amount moves. Example: with a limit of 30 seconds and the amount last changed 31 seconds
        /// ago while flowing, DriveAway becomes true. The event is logged only on the false-to-true
        /// change, and the flag is recomputed every call.
        /// </summary>
        private void CheckDriveAway(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;

            if (channel == null)
            {
                return;
            }

            try
            {
                TimeSpan ts = DateTime.Now.Subtract(d.lastSaleAmountChange);
                bool olddriveaway = d.DriveAway;
                d.DriveAway = (ts.TotalSeconds > General.DRIVEAWAY_SECONDS && d.FuelFlowing);

                if (d.DriveAway && (d.DriveAway != olddriveaway))
                {
                    CommonLogging.LogDispenserEvent(DispenserLogEvent.DRIVEAWAYDETECTED, d, channel.logfile);
                }
            }
            catch (Exception ex)
            {
                WriteLog("Mechanical-CheckDriveAway", ex);
            }
        }

        /// <summary>
        /// Acts only for a known sale hose while OffHook is true, which 'H' and 'F' status replies
        /// set and 'I' clears. An enabled authorization on an unarmed pump sends "A" with an
        /// optional hose digit and an eight-digit amount in cents; a disabled one on an armed,
        /// unstopped pump sends "S". actionsPerformed is set before the hose checks, so even a
        /// rejected request makes the caller query status again.
        /// </summary>
        void CheckAuthStatus(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;
            if (channel == null)
            {
                return;
            }

            try
            {
                // With no hose object for SaleHose nothing is done; SaleHose comes from the hose
                // digit of an 'H' status reply.
                DispenserHose dh = d.getHose(d.SaleHose);
                if(dh == null)
                    return;  //0 is not a valid nozzle

                // should only trigger authorize / deauth if cradle is down
                if (d.OffHook == false)
                {
                    return;
                }

                // The step acts when authorisation and the armed state differ with no unpaid sale
                // pending, for a no-specific-hose request or one for the lifted hose.
                if ((d.Authorization_Enabled != d.Armed) && !d.SaleReadyFromDispenser && ((d.Authorization_Hose == 0) || (d.Authorization_Hose == d.SaleHose)))
                {
                    actionsPerformed = true;
                    if (d.Authorization_Enabled)
                    {
                        if (d.MechanicalVersion[0] == HYBRID_MULTI_PUMP_BOARD_TEST)
                        {
                            //make sure desired hose matches board
                            if ((d.Authorization_Hose != d.SaleHose) && (d.Authorization_Hose != 0))
                            {
                                WriteLog("Mechanical - Hybrid Authorize wrong hose");
                                return;
                            }
                        }
                        else
                        {
                            //Card reader must select either only hose or no specific hose, selecting hose 2 of maybe 2 will get rejected
                            if ((d.Authorization_Hose != 1) && (d.Authorization_Hose != 0))
                            {
                                WriteLog("Mechanical - Non-hybrid Authorize invalid hose number");
                                return;
                            }
                        }

                        // automatically send changed prices when we authorize, and every price
                        // when the method of payment changes
                        if (d.SaleMOP != (d.Authorization_MOPType ?? MOPType.Credit)) d.hoses.ForEach(h => h.sendPrices = true);
                        // SaleMOP is set first because SendPrices picks the cash or credit price
                        // from it, and a null payment type counts as credit. On this path Armed is
                        // false, so only FuelFlowing or a lost login makes SendPrices return
                        // without sending.
                        if (dh.sendPrices)
                        {
                            d.SaleMOP = (MOPType)(d.Authorization_MOPType == null ? MOPType.Credit : d.Authorization_MOPType);
                            SendPrices(d, out bool spActionsPerformed);
                        }

                        string cmdArgs = "A";

                        if (d.MechanicalVersion[0] == HYBRID_MULTI_PUMP_BOARD_TEST)
                        {
                            //must start with hose number A01xxxxxxx               
                            cmdArgs += d.Authorization_Hose.ToString();
                        }

                        // A volume preset becomes an amount at the hose's price for the payment
                        // type, and any non-cash type is forced to credit. Example: 20.000 volume
                        // at a cash price of 1.250 gives 25.000; a null volume gives 0.
                        if (d.PresetType == SOLRENIX.Enums.PresetType.Volume)
                        {
                            if (d.Authorization_MOPType == MOPType.Cash)
                            {
                                d.PresetAmount = (d.PresetVolume ?? 0) * dh.cashPrice;
                            }
                            else
                            {
                                d.Authorization_MOPType = MOPType.Credit;
                                d.PresetAmount = (d.PresetVolume ?? 0) * dh.creditPrice;
                            }
                        }

                        //must then end with 0000000000000 to 9999999999
                        int iAmount = (int) (100 * ((d.PresetAmount ?? 9999.99M)));
                        iAmount = Math.Min(iAmount, 999999); // 9999.99 max on LP hybrid
                        cmdArgs += iAmount.ToString("D8");

                        string status = sendMessage(cmdArgs, out bool authAck, out string cmd, d);

                        CommonLogging.LogDispenserEvent(DispenserLogEvent.AUTHSENT, d, channel.logfile, cmd, status);

                        // The AUTHSENT event is logged before the ack is checked, so it appears
                        // even for a rejected command.
                        if (!authAck)
                        {
                            WriteLog("Mechanical - Failed to authorize dispenser");
                            return;
                        }
                    }
                    else if (d.Armed && !d.Stopped)
                    {
                        // can't deauthorize if dispenser is stopped

                        //deauthorize
                        string status = sendMessage("S", out bool deauthAck, out string cmd, d);

                        CommonLogging.LogDispenserEvent(DispenserLogEvent.DEAUTHSENT, d, channel.logfile, cmd, status);

                        if (!deauthAck)
                        {
                            WriteLog("Mechanical - Failed to deauthorize dispenser");
                        }
                    }
                }
            } catch (Exception ex)
            {
                WriteLog("Mechanical-CheckAuthStatus", ex);
            }
        }

        /// <summary>
        /// Sends the "I" query; the reply string begins after the dispenser number. Index 1 holds
        /// the status letter, index 2 the hose digit, indexes 3 to 10 the sale amount in cents and
        /// 11 to 18 the volume in thousandths. A reply too short for these indexes throws and ends
        /// in the catch, which logs the dispenser off.
        /// </summary>
        private void GetStatus(Dispenser d)
        {
            if(channel == null)
            {
                return;
            }

            try
            {
                string resp = sendMessage("I", out bool statusAck, out string cmd, d);
                if(statusAck == false)
                {
                    d.LoggedOn = false;
                    return;
                }
                else if(d.LoggedOn == false)
                {
                    d.MechanicalVersion = "";  //need to query version later after first message to make sure it is correct
                    d.SaleMOP = MOPType.Credit;
                    d.LoggedOn = true;
                }

                char status_num = resp[1];
                bool old_offhook = d.OffHook;

                int hose_num = resp[2] - '0';

                if(status_num != d.statusByte)
                {
                    string msg = $"{(char)d.statusByte}->{status_num}";
                    CommonLogging.LogDispenserEvent(DispenserLogEvent.STATUSCHANGED, d, channel.logfile, "", "", msg);
                    d.statusByte = status_num;
                }

                switch (status_num)
                {
                    // Idle clears every transaction flag, including an unpaid sale flagged by 'C'.
                    case 'I': //idle
                        d.OffHook = false;
                        d.Armed = false;
                        d.FuelFlowing = false;
                        d.Stopped = false;
                        d.SaleReadyFromDispenser = false; //clears SaleReadyFromDispenser when hung up since no one will pay
                        break;
                    case 'H': //hanging
                        d.OffHook = true;
                        d.FuelFlowing = false;
                        d.SaleHose = hose_num;
                        break;
                    case 'A': //authorized (still waiting on trigger)
                        d.Armed = true;
                        d.FuelFlowing = false;
                        break;
                    case 'F': //dispensing
                        d.Armed = true;
                        d.OffHook = true;
                        d.FuelFlowing = true;
                        break;
                    case 'C': //sales complete
                        d.SaleReadyFromDispenser = true;  //need to hang back up before new transaction
                        d.Stopped = false;
                        d.FuelFlowing = false;
                        break;
                    case 'S': //stopped
                        d.Stopped = true;
                        d.FuelFlowing = false;
                        break;
                    // These letters, and any letter not listed, leave the dispenser flags
                    // unchanged; the amount and volume below are still updated.
                    case 'B': //running with errors
                        break;
                    case 'D': //replace nozzle
                        break;
                    case 'E': //not ready error
                        break;
                    case 'G': //transmission
                        break;
                }

                //total sales amount
                Int64 amt = 0;
                for (int i = 3; i < 11; i++)
                {
                    amt *= 10;
                    amt += resp[i] - '0';
                }
                decimal total_amt = (decimal) amt / 100;


                Int64 vol = 0;
                for (int i = 11; i < 19; i++)
                {
                    vol *= 10;
                    vol += resp[i] - '0';
                }
                d.SaleVolume = (decimal) vol / 1000;

                // Compared before SaleAmount is overwritten, so any movement of the amount
                // restarts the drive-away timer read by CheckDriveAway.
                if (total_amt != d.SaleAmount)
                {
                    d.lastSaleAmountChange = DateTime.Now;  //reset driveaway time on movement
                    CommonLogging.LogDispenserEvent(DispenserLogEvent.FLOWDETECTED, d, channel.logfile);
                }
                d.SaleAmount = total_amt;

                // The off-hook state from before this reply is passed in, while d.OffHook already
                // holds the new one.
                if (d.TryApplyNoFlowHandleDownAuthorizationPolicy(old_offhook))
                {
                    CommonLogging.LogWorkflow("Mechanical.GetStatus", d, channel.logfile, WorkflowState.Info,
                        "Applied no-flow handle-down authorization policy. RearmOnNoFlow=" + d.RearmOnNoFlow.ToString());
                }

                channel.StoreDispenserFiles();
            }
            catch (Exception ex)
            {
                WriteLog("Mechanical-GetStatus", ex);
                d.LoggedOn = false;  //protection against a hang resulting from a junk query response
                return;
            }
        }

        /// <summary>
        /// Non-hybrid boards lose every hose but 1 from the list on every call, before the
        /// transaction check. Prices go out only while the pump is logged on and neither armed nor
        /// flowing, as one "P" message per hose flagged sendPrices, at the cash price when SaleMOP
        /// is cash and the credit price otherwise. A missing ack ends the call with that hose still
        /// flagged, so it and any later hoses are retried on the next pass.
        /// </summary>
        private void SendPrices(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;
            if (channel == null)
            {
                return;
            }

            try
            {
                if (d.MechanicalVersion[0] != HYBRID_MULTI_PUMP_BOARD_TEST)
                {
                    d.hoses.RemoveAll(dh => dh.hoseId != 1);
                }

                // can't send prices while a transaction is in progress (pump armed or flowing)
                if (d.Armed || d.FuelFlowing || d.LoggedOn == false)
                {
                    return;
                }

                foreach (DispenserHose dh in d.hoses)
                {
                    if (dh.sendPrices)
                    {
                        if ((d.MechanicalVersion[0] == MECHANICAL_BOARD_TEST || d.MechanicalVersion[0] == EMR3_BOARD_TEST) && dh.hoseId != 1)
                        {
                            continue; // can only send hose 1 for these
                        }

                        actionsPerformed = true;
                        //send prices to dispenser
                        decimal price;
                        if (d.SaleMOP == MOPType.Cash)
                        {
                            price = dh.cashPrice;
                        }
                        else
                        {
                            price = dh.creditPrice;
                        }

                        bool isHybrid = d.MechanicalVersion[0] == HYBRID_MULTI_PUMP_BOARD_TEST;
                        string message = BuildPriceRequest(dh.hoseId, price, isHybrid);

                        string status = sendMessage(message, out bool pricesAck, out string cmd, d);
                        if (!pricesAck)
                        {
                            WriteLog("Mechanical - Send prices failed on dispenser " + d.dispenserId.ToString());
                            return;
                        }

                        dh.sendPrices = false;

                        CommonLogging.LogDispenserEvent(DispenserLogEvent.PRICESENT, d, channel.logfile, cmd, status);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("Mechanical-SendPrices", ex);
            }
        }

        /// <summary>
        /// 'M' and 'E' boards mark totals unavailable and log that on every call. Other boards send
        /// "T" plus the hose number for each hose flagged getTotals; the reply holds the credit
        /// total in cents at indexes 2 to 11 and the volume total in thousandths at 12 to 21.
        /// Example: credit digits "0000123456" give 1234.56. A missing ack ends the call with the
        /// flag still set.
        /// </summary>
        private void GetTotals(Dispenser d, out bool actionsPerformed)
        {
            actionsPerformed = false;

            if (channel == null)
            {
                return;
            }

            try
            {
                if( d.MechanicalVersion[0] == EMR3_BOARD_TEST || d.MechanicalVersion[0] == MECHANICAL_BOARD_TEST)
                {
                    // these boards do not have get totals
                    d.dispenserTotalType = DispenserTotalType.NOTAVAILABLE;
                    WriteLog("Mechanical - Pump Totals not Available");
                    return;
                }

                if(d.LoggedOn == false)
                {
                    return;
                }

                foreach(DispenserHose dh in d.hoses)
                {
                    if (dh.getTotals)
                    {
                        actionsPerformed = true;

                        string status = sendMessage("T" + dh.hoseId.ToString(), out bool totalsAck, out string cmd, d);
                        if (!totalsAck)
                        {
                            WriteLog("Mechanical - Get Totals failed");
                            return;
                        }

                        Int64 cred_amount = 0;
                        for (int i = 2; i < 12; i++)
                        {
                            cred_amount *= 10;
                            cred_amount += status[i] - '0';
                        }
                        dh.creditTotal = (decimal) cred_amount / 100;

                        Int64 vol_amount = 0;
                        for (int i = 12; i < 22; i++)
                        {
                            vol_amount *= 10;
                            vol_amount += status[i] - '0';
                        }

                        dh.volumeTotal = (decimal) vol_amount / 1000;

                        dh.getTotals = false;
                    }
                }
            } catch (Exception ex)
            {
                WriteLog("Mechanical-GetTotals", ex);
            }
        }

        /// <summary>
        /// The ack is ignored, so a failed query leaves the version empty and it is asked for again
        /// on the next pass. The reply text starts with the command echo, which is not part of the
        /// version whose first character names the board.
        /// </summary>
        private void GetVersion(Dispenser d)
        {
            string dispVer = sendMessage("V", out _, out _, d);

            d.MechanicalVersion = dispVer.Length > 1 ? dispVer.Substring(1) : "";
        }

        /// <summary>
        /// Frames the message as 0x02, the dispenser number in two ASCII digits, the message, 0x03
        /// and a checksum byte, which is exactly the message length plus five. Messages starting
        /// with A, C, S or R, and P messages longer than three characters, are actions answered by
        /// one byte. Everything else is a query whose reply must carry this dispenser's number. ack
        /// stays false and "" is returned whenever no usable reply arrives.
        /// </summary>
        private string sendMessage(string message, out bool ack, out string fullCmdStr, Dispenser d)
        {
            bool auth = false;
            bool price = false;
            bool payout = false;
            bool stop = false;
            bool resume = false;

            ack = false;
            fullCmdStr = "";
            if(channel == null || d == null)
            {
                return "";
            }

            switch (char.ToUpper(message[0]))
            {
                case 'A':
                    auth = true;
                    break;
                case 'P':
                    if (message.Length > 3)
                    {
                        price = true;
                    }
                    break;
                case 'C':
                    payout = true;
                    break;
                case 'S':
                    stop = true;
                    break;
                case 'R':
                    resume = true;
                    break;
                case 'Q':
                default:
                    break;
            }

            //build command
            byte[] cmd = new byte[message.Length + 5];
            int idx = 0;
            cmd[idx++] = 0x02;

            // Example: dispenser 7 gives the bytes '0' and '7'.
            cmd[idx++] = (byte) ((d.dispenserId / 10) + '0');  //dispenser number
            cmd[idx++] = (byte) ((d.dispenserId % 10) + '0');
            foreach(char c in message)
            {
                cmd[idx++] = (byte) c;
            }
            cmd[idx++] = 0x03;
            // fullCmdStr holds the frame without its checksum for the checksum calculation and for
            // logging; only the query path appends the checksum as a decimal number.
            for (int i = 0; i < idx; i++)
            {
                fullCmdStr += (char) cmd[i];
            }
            uint chkSum = CalculateChecksum(fullCmdStr);
            cmd[idx++] = (byte)chkSum;

            byte[]? ret = null;
            int respLen;

            if (auth || price || payout || stop || resume)
            {
                // these commands should be sent until you get a valid response from a pump
                // if multiple pumps on one port, this might have to change
                byte[]? resp2 = channel.sendMessage(cmd, out respLen, true, 1, false, 0, TransportEnums.ResponseExpectation.Required);
                if (respLen > 0 && resp2 != null)
                {
                    // An action counts as acknowledged when the first reply byte is 0x06, the
                    // ASCII ACK, and that byte alone is returned; no dispenser number is checked
                    // on this path.
                    ack = resp2[0] == 0x06;
                    return (char) resp2[0] + ""  ;
                }
                ack = false;
                return "";
            }
            else
            { 
                // the other commands are all just queries
                byte[]? resp2 = channel.sendMessage(cmd, out respLen, true, -1, true, 0x03, TransportEnums.ResponseExpectation.Required);

                if (resp2 != null)
                {
                    byte[]? bcc = channel.TelnenoReadBytes(out int bccread, out bool bccValid);
                    if(bcc != null && bccValid && bccread > 0)
                    {
                        ret = new byte[resp2.Length + 1];
                        respLen = 0;
                        foreach(byte b in resp2)
                        {
                            ret[respLen++] = b;
                        }
                        foreach(byte b in bcc)
                        {
                            ret[respLen++] = b;
                        }
                    }
                }
            }

            fullCmdStr += chkSum.ToString();
            if (ret != null)
            {
                string str = "";
                // Reply bytes 2 and 3 must be the dispenser number's digits, and the returned
                // string starts at byte 4.
                if (((ret[2] - '0') * 10) + (ret[3] - '0') != d.dispenserId)
                {
                    WriteLog("Mechanical - Received response from wrong pump");
                    return "";
                }
                else
                {
                    for (int i = 4; i < respLen; i++)
                    {
                        str += ((char)ret[i]);
                    }
                    ack = true;
                    return str;
                }
            }

            return "";
        }

        /// <summary>
        /// Builds the ASCII price-update command for one hose. Hybrid boards
        /// take the price times 1000 as six digits, other boards as four digits.
        /// </summary>
        internal static string BuildPriceRequest(int hoseId, decimal price, bool isHybrid)
        {
            string message = "P" + hoseId.ToString();
            if (isHybrid)
            {
                message += ((int) (price * 1000)).ToString("D6");
            }
            else
            {
                message += ((int) (price * 1000)).ToString("D4");
            }
            return message;
        }

        /// <summary>
        /// Adds the low byte of every character and returns the two's complement of the sum modulo
        /// 256, so frame and checksum together sum to 0 mod 256. Example: STX, '0', '1', 'I', ETX
        /// sum to 2+48+49+73+3 = 175, giving 256-175 = 81 (0x51). A sum above 0x100 wraps the
        /// unsigned subtraction, which the final mask absorbs.
        /// </summary>
        private static uint CalculateChecksum(string command)
        {
            List<byte> commandBytes = GetCommandAsBytes(command);
            uint sum = 0;
            for(int i = 0; i < commandBytes.Count; i++)
            {
                sum += commandBytes[i];
            }
            return (0x100 - sum) & 0xFF;
        }

        /// <summary>
        /// Each char is cast to byte, keeping its low eight bits, the same values sendMessage
        /// places in the frame.
        /// </summary>
        private static List<byte> GetCommandAsBytes(string command)
        {
            List<byte> bytes = new List<byte>();
            foreach (char character in command)
            {
                bytes.Add((byte)character);
            }

            return bytes;
        }
        /// <summary>
        /// Does nothing without a channel; otherwise writes to the channel's log file at INFO
        /// level, with the exception attached when given.
        /// </summary>
        private void WriteLog(string msg, Exception? ex = null, int spacesbelow = 0)
        {
            if (channel == null)
            {
                return;
            }

            AlteRel.Utils.LogMsg(msg, channel.logfile, ex, spacesbelow, DateTime.Now, true, true, LogLevel.INFO, General.version);
        }
    }
}
