using System.Xml;
using AlteRel;
using SOLRENIX.Enums;
using SOLRENIX.Models;

namespace SOLRENIX
{
    /// <summary>
    /// Holds one DispenserChannel per DISPENSERCHANNEL element and is the POS side's way to the
    /// pumps. Positions are numbered globally, 16 per channel. Commands are queued on the
    /// dispenser and carried out by the channel's pump side on its next pass.
    /// </summary>
    public class GeneralDispenserManager
    {
        public List<DispenserChannel> channels = new List<DispenserChannel>();
        public List<FuelGrade> Grades = new List<FuelGrade>();
        /// <summary>
        /// Grade per tank (blending sites), nine tanks.
        /// </summary>
        public int[] tankconfiguration = new int[9];
        public int[] grademap = new int[9];
        public decimal precutoffvolume;

        /// <summary>
        /// Channels are read and their pump sides started during construction.
        /// </summary>
        public GeneralDispenserManager()
        {
            foreach (XmlNode mainNode in General.configuration)
            {
                if (mainNode.Name.Trim().ToUpper() != "CONFIG") continue;
                foreach (XmlNode node in mainNode.ChildNodes)
                {
                    if (node.Name.Trim().ToUpper() == "DISPENSERCHANNEL")
                    {
                        var channel = new DispenserChannel(node);
                        channels.Add(channel);
                        Utils.LogAndPrintMsg($"Dispenser channel {channel.channelId} ({channel.protocol}): {channel.dispensers.Count} positions", Program.logfile);
                    }
                }
            }
            channels.ForEach(c => c.Start());
        }

        public void Close()
        {
            channels.ForEach(c => c.Close());
        }

        public Dispenser getDispenser(int id)
        {
            return DispenserUtilities.getDispenser(channels, id);
        }

        public FuelGrade getFuelGrade(char grade)
        {
            return Grades.Find(g => g.grade == grade);
        }

        /// <summary>
        /// Queues an authorisation for a logged-on position. A volume makes it a volume preset,
        /// an amount a money preset. A null hose means no specific hose.
        /// </summary>
        public bool Authorize(int id, MOPType mop, decimal? amount, decimal? volume, decimal? price, int? hose, int? allowedGrades, string releaseToken = null)
        {
            Dispenser d = getDispenser(id);
            if (d == null || !d.LoggedOn) return false;
            PresetType? presetType = null;
            if (volume > 0) presetType = PresetType.Volume;
            else if (amount > 0) presetType = PresetType.Dollar;
            d.pendingcommands.Enqueue(new DispenserCommand
            {
                commandtype = DispenserCommandType.AUTHORIZE,
                MOPType = mop,
                AuthAmount = amount,
                AuthVolume = volume,
                PresetType = presetType,
                AuthHose = hose ?? 0,
                ReleaseToken = releaseToken
            });
            return true;
        }

        public bool Deauth(int id) => Enqueue(id, DispenserCommandType.DEAUTHORIZE);
        public bool Stop(int id) => Enqueue(id, DispenserCommandType.STOP);
        public bool Resume(int id) => Enqueue(id, DispenserCommandType.RESUME);
        public bool Payout(int id) => Enqueue(id, DispenserCommandType.PAYOUT);

        public bool StopAll()
        {
            foreach (DispenserChannel channel in channels)
            {
                foreach (Dispenser d in channel.dispensers)
                {
                    d.pendingcommands.Enqueue(new DispenserCommand { commandtype = DispenserCommandType.STOP });
                }
            }
            return true;
        }

        private bool Enqueue(int id, DispenserCommandType type)
        {
            Dispenser d = getDispenser(id);
            if (d == null) return false;
            d.pendingcommands.Enqueue(new DispenserCommand { commandtype = type });
            return true;
        }

        public decimal GetSaleAmount(int id) => getDispenser(id)?.SaleAmount ?? 0;
        public decimal GetSaleVolume(int id) => getDispenser(id)?.SaleVolume ?? 0;
        public int GetSaleHose(int id) => getDispenser(id)?.SaleHose ?? 0;
        public int? GetPriceDecimals(int id) => getDispenser(id)?.priceDecimalPlaces;

        /// <summary>
        /// The unit price of the sale hose at the tier (cash or credit) of the sale.
        /// </summary>
        public decimal GetSalePrice(int id)
        {
            Dispenser d = getDispenser(id);
            DispenserHose dh = d?.getHose(d.SaleHose);
            if (dh == null) return 0;
            return d.SaleMOP == MOPType.Cash ? dh.cashPrice : dh.creditPrice;
        }

        /// <summary>
        /// The grade of the sale hose, "0" when it has none.
        /// </summary>
        public string GetDispensedProduct(int id)
        {
            Dispenser d = getDispenser(id);
            return d?.getHose(d.SaleHose)?.assignedFuelGrade?.grade.ToString() ?? "0";
        }

        /// <summary>
        /// "1" for a cash sale, "0" otherwise, as the POS MOP digit reads.
        /// </summary>
        public string GetDispenserMop(int id)
        {
            return getDispenser(id)?.SaleMOP == MOPType.Cash ? "1" : "0";
        }

        /// <summary>
        /// Sets price slot level (0-3) of a grade, cash when mop is 1, credit otherwise, and sends
        /// it to every hose of that grade.
        /// </summary>
        public bool SetPrice(char grade, decimal price, int mop, int level)
        {
            if (level < 0 || level > 3) return false;
            FuelGrade g = GetOrAddFuelGrade(grade);
            if (mop == 1) g.cashprice[level] = price;
            else g.creditprice[level] = price;
            g.changed = true;
            foreach (DispenserChannel channel in channels)
            {
                foreach (Dispenser d in channel.dispensers)
                {
                    foreach (DispenserHose dh in d.hoses.Where(h => h.assignedFuelGrade == g))
                    {
                        if (mop == 1) dh.cashPrice = price;
                        else dh.creditPrice = price;
                        dh.sendPrices = true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Assigns a grade to hose pos of a position ('0' clears it) and sends the grade's prices.
        /// </summary>
        public bool SetGradeMap(int id, char grade, int pos)
        {
            DispenserHose dh = getDispenser(id)?.getHose(pos);
            if (dh == null) return false;
            if (grade == '0')
            {
                dh.assignedFuelGrade = null;
                return true;
            }
            FuelGrade g = GetOrAddFuelGrade(grade);
            dh.assignedFuelGrade = g;
            dh.cashPrice = g.cashprice[0];
            dh.creditPrice = g.creditprice[0];
            dh.sendPrices = true;
            return true;
        }

        public bool SetGradeBlendRatio(char grade, int percent)
        {
            GetOrAddFuelGrade(grade).lowblendpercent = percent;
            return true;
        }

        /// <summary>
        /// Selects the cash or credit prices of a position; they are sent on its next idle pass.
        /// </summary>
        public bool SetOperatingTier(int id, MOPType mop)
        {
            Dispenser d = getDispenser(id);
            if (d == null) return false;
            d.SaleMOP = mop;
            d.hoses.ForEach(h => h.sendPrices = true);
            return true;
        }

        /// <summary>
        /// set=false cancels discount pricing; set=true turns it on or off by enable.
        /// </summary>
        public bool EnableDisableDiscountPrices(int id, bool set, bool enable)
        {
            Dispenser d = getDispenser(id);
            if (d == null) return false;
            d.isDiscountEnabled = set && enable;
            return true;
        }

        /// <summary>
        /// Logs a position on; it joins its channel between two polling passes. Fails when no
        /// channel holds that position number.
        /// </summary>
        public bool AddDispenser(int id)
        {
            DispenserChannel channel = channels.Find(c => c.channelId == DispenserUtilities.getTargetChannelId(id));
            if (id <= 0 || channel == null) return false;
            channel.QueueAddDispenser(DispenserUtilities.getChannelDispenserId(id));
            return true;
        }

        public bool RemoveDispenser(int id)
        {
            if (getDispenser(id) == null) return false;
            channels.Find(c => c.channelId == DispenserUtilities.getTargetChannelId(id)).QueueRemoveDispenser(DispenserUtilities.getChannelDispenserId(id));
            return true;
        }

        private FuelGrade GetOrAddFuelGrade(char grade)
        {
            lock (Grades)
            {
                FuelGrade g = getFuelGrade(grade);
                if (g == null)
                {
                    g = new FuelGrade { grade = grade };
                    Grades.Add(g);
                }
                return g;
            }
        }
    }
}
