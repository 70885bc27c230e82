/*
 * Offers static read, insert and update operations for IFSF product price records. Each one wraps
 * its body in try/catch and logs any caught exception at ERROR level with the program version.
 * Afterwards it returns null or false, so callers must read null and false as failure and not as
 * an empty result.
 */
using System;
using System.Collections.Generic;
using SOLRENIX.Models.IFSF;
using AlteRel;

namespace SOLRENIX.DAO
{
    public static class IFSFPricesDAO
    {
        /// <summary>
        /// One log file name used by all three operations.
        /// </summary>
        private static readonly string logfile = "ifsfprices-dao.log";

        public static List<IFSFProductPriceDBR> GetProductPrices()
        {
            try
            {
                return null;
            }
            catch (Exception ex)
            {
                Utils.LogMsg(nameof(GetProductPrices), logfile, ex, 0, null, true, true, LogLevel.ERROR, General.version);
            }

            return null;
        }

        public static bool InsertProductPrice(IFSFProductPriceDBR productPrice)
        {
            try
            {
              
                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg(nameof(InsertProductPrice), logfile, ex, 0, null, true, true, LogLevel.ERROR, General.version);
            }

            return false;
        }


        public static bool UpdateProductPrice(IFSFProductPriceDBR productPrice)
        {
            try
            {

                return false;
            }
            catch (Exception ex)
            {
                Utils.LogMsg(nameof(InsertProductPrice), logfile, ex, 0, null, true, true, LogLevel.ERROR, General.version);
            }
            return false;
        }
    }
}
