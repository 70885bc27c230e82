using System.Xml;
using SOLRENIX.Enums;

namespace SOLRENIX.Models
{
    /// <summary>
    /// The live state of one fuelling position on a channel. The pump side writes what the pump
    /// reports; the POS side queues commands in pendingcommands and reads the sale.
    /// </summary>
    public class Dispenser
    {
        /// <summary>
        /// Position number on its channel (the pump address, 0-99).
        /// </summary>
        public int dispenserId { get; set; }

        public bool LoggedOn { get; set; }
        public bool Armed { get; set; }
        public bool Authorization_Enabled { get; set; }
        public bool Authorization_Received { get; set; }
        public bool Deauthorize { get; set; }
        public bool DriveAway { get; set; }
        public bool FuelFlowing { get; set; }
        public bool OffHook { get; set; }
        public bool SaleReady { get; set; }
        public bool SaleReadyFromDispenser { get; set; }
        public bool SaleInProgress { get; set; }
        public bool Stopped { get; set; }
        public bool Stopped_Enabled { get; set; }
        /// <summary>
        /// When set, an authorisation that saw no flow stays armed for the next lift.
        /// </summary>
        public bool RearmOnNoFlow { get; set; }
        public bool blender { get; set; }
        public bool isDiscountEnabled { get; set; }
        public bool isPriceDelayEnabled { get; set; }
        public int CustomerMadeSelection { get; set; }

        public int SaleHose { get; set; }
        public int Authorization_Hose { get; set; }
        public MOPType? Authorization_MOPType { get; set; }
        public MOPType SaleMOP { get; set; } = MOPType.Credit;
        public decimal? PresetAmount { get; set; }
        public decimal? PresetVolume { get; set; }
        public PresetType? PresetType { get; set; }
        public string CurrentReleaseToken { get; set; }

        public decimal SaleAmount { get; set; }
        public decimal SaleVolume { get; set; }
        public decimal highproductvolume { get; set; }
        public decimal lowproductvolume { get; set; }
        public DateTime lastSaleAmountChange { get; set; } = DateTime.Now;

        public int? amountDecimalPlaces { get; set; }
        public int? volumeDecimalPlaces { get; set; }
        public int? priceDecimalPlaces { get; set; }

        public string MechanicalVersion { get; set; } = "";
        public char statusByte { get; set; }
        public DispenserTotalType dispenserTotalType { get; set; }

        public List<DispenserHose> hoses { get; set; } = new List<DispenserHose>();
        [Newtonsoft.Json.JsonIgnore]
        public DispenserCommandQueue pendingcommands { get; } = new DispenserCommandQueue();

        public Dispenser(int dispenserId, int? volumeDP, int? amountDP, int? priceDP)
        {
            this.dispenserId = dispenserId;
            volumeDecimalPlaces = volumeDP;
            amountDecimalPlaces = amountDP;
            priceDecimalPlaces = priceDP;
            for (int h = 1; h <= General.MAX_HOSES; h++)
            {
                hoses.Add(new DispenserHose { hoseId = h });
            }
        }

        /// <summary>
        /// Builds a position from its <Dispenser No="n"> element; decimal places it leaves out
        /// come from the channel.
        /// </summary>
        public Dispenser(XmlNode node, int? volumeDP, int? amountDP, int? priceDP)
            : this(AlteRel.Utils.ParseInt(node.Attributes?["No"]?.Value), volumeDP, amountDP, priceDP)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                switch (child.Name.Trim().ToUpper())
                {
                    case "VOLUMEDP":
                        volumeDecimalPlaces = AlteRel.Utils.ParseInt(child.InnerText);
                        break;
                    case "DOLLARDP":
                        amountDecimalPlaces = AlteRel.Utils.ParseInt(child.InnerText);
                        break;
                    case "PPUDP":
                        priceDecimalPlaces = AlteRel.Utils.ParseInt(child.InnerText);
                        break;
                }
            }
        }

        public DispenserHose getHose(int hoseId)
        {
            return hoses.Find(h => h.hoseId == hoseId);
        }

        public DispenserHose getHoseByAssignedFuelGrade(char grade)
        {
            return hoses.Find(h => h.assignedFuelGrade != null && h.assignedFuelGrade.grade == grade);
        }

        /// <summary>
        /// At the end of a sale the authorisation is used up. A sale that saw no flow keeps it only
        /// when RearmOnNoFlow is set. The pending deauthorisation ends with the transaction.
        /// </summary>
        public void ApplyEndOfTransactionAuthorizationPolicy(bool saleHasActivity)
        {
            if (saleHasActivity || !RearmOnNoFlow)
            {
                Authorization_Enabled = false;
                Authorization_Received = false;
            }
            Deauthorize = false;
        }

        /// <summary>
        /// Applies when the handle went down while authorised and nothing was dispensed: without
        /// RearmOnNoFlow the authorisation is dropped so the next lift is not authorised again.
        /// Returns true when the policy applied.
        /// </summary>
        public bool TryApplyNoFlowHandleDownAuthorizationPolicy(bool oldOffHook)
        {
            if (!oldOffHook || OffHook || !Authorization_Enabled || SaleAmount != 0 || SaleVolume != 0)
            {
                return false;
            }
            if (!RearmOnNoFlow)
            {
                Authorization_Enabled = false;
                Authorization_Received = false;
            }
            return true;
        }
    }

    /// <summary>
    /// The command queue of a dispenser: POS threads enqueue, the pump side dequeues. Dequeue
    /// returns null when the queue is empty.
    /// </summary>
    public class DispenserCommandQueue
    {
        private readonly Queue<DispenserCommand> queue = new Queue<DispenserCommand>();

        public int Count
        {
            get { lock (queue) return queue.Count; }
        }

        public void Enqueue(DispenserCommand command)
        {
            lock (queue) queue.Enqueue(command);
        }

        public DispenserCommand Dequeue()
        {
            lock (queue) return queue.Count > 0 ? queue.Dequeue() : null;
        }
    }
}
