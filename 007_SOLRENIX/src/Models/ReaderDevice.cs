/*
 * Holds the state of one reader device: sequence counters, startup and wait flags, address, log
 * path and the logical readers it hosts, which GetReader looks up by id. The other classes only
 * store values: startup progress flags, AID entries with softkey labels, and key hierarchy
 * details.
 */
using System.ComponentModel.DataAnnotations;
using System;
using System.Collections.Generic;
using AlteRel;

namespace SOLRENIX.Models;

public class ReaderDevice
{
    public bool PromptListLoaded { get; set; } = false;
    public int DeviceID = 0;
    public bool waitingOnHeartbeat = true;
    public int sq = 1;
    public int rxsq = 1;
    public decimal presetAmount = 15000;
    public SeqNumber s = new SeqNumber(1, 32768);
    public bool isStartingUp = true;
    public bool logicalFound = false;
    public bool EMV_Pending = true;
    public bool waitOnResponse = false;
    public string ip = "";
    public string logfile = "";
    public bool setfirst = false;
    /// <summary>
    /// Starts empty, so GetReader returns null until readers are added.
    /// </summary>
    public List<Reader> logicalReaders = [];
    public ReaderDevice()
    {

    }
    public Reader GetReader(int readerId)
    {
        try
        {
            // Find returns the first reader whose id matches, so duplicate ids hide later entries;
            // with no match it returns null.
            return logicalReaders.Find(r => r.readerId == readerId);
        }
        catch (Exception)
        {
            return null;
        }
    }
}public class ReaderStartupFlags
    {
        public bool DeviceManufacturerReceived { get; set; }
        public bool PromptsRetrieved { get; set; }
        public bool AllPromptsSent { get; set; }
        public bool BootPromptDisplayed { get; set; }
        public bool OperationalStateReceived { get; set; }
        public bool TerminalStateReceived { get; set; }
        public bool EMVStatusReceived { get; set; }
        public bool EMVKeysDownloaded { get; set; }
        public bool EMVAppsDownloaded { get; set; }
        public bool MagStripeStatusReceived { get; set; }
        public bool DisplayStatusReceived { get; set; }
        public bool PrinterStatusReceived { get; set; }
        public bool KeypadStatusReceived { get; set; }
        public bool SupportedLanguagesReceived { get; set; }
        public bool CurrentLanguageReceived { get; set; }
        public bool FinalPromptSent { get; set; }
        public bool EMVReaderOpened { get; set; }
        /// <summary>
        /// Unlike the other flags, only code in the same assembly can set this one.
        /// </summary>
        public bool ClearedTags { get; internal set; }
    }
    public class RemoteAIDFilter
    {
        public string AID { get; set; }
        public string SoftkeyLabel { get; set; }
    }
    public class SupportedKeyHierarchies
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string HierarchyType { get; set; }
        public string PINVerification { get; set; }
        public bool Active { get; set; }
    }
