/*
 * Builds the list of price sign channels from the global configuration XML at construction, then
 * routes price and display-control requests to the channel whose channelId matches. Both request
 * methods return false when no channel matches or the call throws, and log the method name to the
 * local log file.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using AlteRel;
using SOLRENIX.Models;

namespace SOLRENIX
{
    public class GeneralPriceSignManager
    {
        static string logfile = "pricesignmanager.log";
        /// <summary>
        /// Filled only during construction, in configuration order; if two channels share an id,
        /// lookups find the first one.
        /// </summary>
        public List<PriceSignChannel> psChannels = new List<PriceSignChannel>();
        public GeneralPriceSignManager()
        {
            ProcessConfiguration();

        }


        void ProcessConfiguration()
        {
          
                foreach (XmlNode mainNode in General.configuration)
                {
                    // Names are trimmed and upper-cased before comparing, so "config" or " Config
                    // " also match.
                    if (mainNode.Name.Trim().ToUpper() == "CONFIG")
                    {
                        foreach (XmlNode node in mainNode.ChildNodes)
                        {
                            switch (node.Name.Trim().ToUpper())
                            {
                                // Child elements with any other name are ignored.
                                case "PRICESIGN":
                                    PriceSignChannel psc = new PriceSignChannel(node);
                                    if(psc != null)
                                        psChannels.Add(psc);
                                    else
                                        Utils.LogAndPrintMsg("Invalid Price Sign Channel Setup",Program.logfile, null);

                                    break;
                            }
                        }
                    }
                }
            
        }
    
   

        /// <summary>
        /// Passes on the channel's own SetPrice result, and returns false for an unknown channel or
        /// any exception.
        /// </summary>
        public bool SetPrice(int channel, int line, decimal price)
        {
            try
            {
                PriceSignChannel psc = getPSChannel(channel);
                if (psc != null)
                    return psc.SetPrice(line, price);
                return false;
            }
            catch (Exception)
            {
                Utils.LogAndPrintMsg("SendPrice", logfile, null);
                return false;
            }
        }

        public PriceSignChannel getPSChannel(int channel)
        {
            // Returns null when no channel has this id.
            return psChannels.Find(ps => ps.channelId == channel);
        }

        public bool SetDisplayControl(int channel, int intensity, Enums.PriceSignDimMode dimMode)
        {
            try
            {
                PriceSignChannel psc = psChannels.Find(ps => ps.channelId == channel);
                if (psc != null)
                {
                    psc.SetDisplayControl(intensity, dimMode);
                    // Unlike SetPrice, success is reported as soon as the channel call returns
                    // without throwing.
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                Utils.LogAndPrintMsg("SetDisplayControl", logfile, null);
                return false;
            }
        }


    }
}
