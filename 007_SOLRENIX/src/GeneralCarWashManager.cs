/*
 * Builds car wash instances from the shared XML configuration once, at construction, and routes
 * per-car-wash requests to them by ID. The constructor walks General.configuration, takes each CW
 * child of a CONFIG node, adds it if no listed car wash has the same ID, and starts it. Each
 * request method looks the car wash up by ID and delegates to it; an unknown ID yields a failed
 * result with "Carwash not found." or false.
 */
using System.Collections.Generic;
using SOLRENIX.Models;
using SOLRENIX.Models.CarWash;

namespace SOLRENIX
{
    internal class GeneralCarWashManager
    {
        /// <summary>
        /// Holds the car washes in configuration order; lookups scan it front to back and take the
        /// first ID match.
        /// </summary>
        public List<CarWash> carWashes = new List<CarWash>();

        public GeneralCarWashManager()
        {
            ProcessConfiguration();
        }

        private void ProcessConfiguration()
        {
            var nodes = General.configuration;
            foreach (System.Xml.XmlNode node in nodes)
            {
                // Names are trimmed and upper-cased before comparing, so " config " and "Config"
                // both match, as "cw" does below.
                if (node.Name.Trim().ToUpper() == "CONFIG")
                {
                    foreach (System.Xml.XmlNode childNode in node.ChildNodes)
                    {
                        if (childNode.Name.Trim().ToUpper() == "CW")
                        {
                            CarWash carWash = new CarWash(childNode);
                            if (carWash != null)
                            {
                                // A later CW node with an ID already listed is dropped and never
                                // started, so with two entries for ID 3 only the first one runs.
                                var existCarWash = GetCarWash(carWash.ID);
                                if (existCarWash == null)
                                {
                                    carWashes.Add(carWash);
                                    carWash.Start();
                                }
                            }
                        }
                    }
                }
            }
        }

        public CarWash? GetCarWash(int id)
        {
            try
            {
                // Find returns null when no item matches; the catch also maps any exception to
                // null, so both reach callers as not found.
                return carWashes.Find(c => c.ID == id);
            }
            catch
            {
                return null;
            }
        }

        public CarWashStatusResult GetStatus(int id)
        {
            var carWash = GetCarWash(id);
            if (carWash != null)
            {

                return carWash.GetStatus();
            }
            else
            {
                return new CarWashStatusResult
                {
                    Success = false,
                    Message = "Carwash not found."
                };
            }
        }

        public CarWashCodeResult GetCode(int id, int programNumber, IReadOnlyList<int>? options = null)
        {
            var carWash = GetCarWash(id);
            if (carWash != null)
            {
                // Options are passed through unchanged and stay null when the caller omits them.
                return carWash.GetCode(programNumber, options);
            }
            else
            {
                return new CarWashCodeResult
                {
                    Success = false,
                    Message = "Carwash not found."
                };
            }
        }

        public CarWashStatusResult CheckCode(int id, string code)
        {
            var carWash = GetCarWash(id);
            if (carWash != null)
            {
                return carWash.CheckCode(code);
            }
            else
            {
                return new CarWashStatusResult
                {
                    Success = false,
                    Message = "Carwash not found."
                };
            }
        }

        public bool CancelCode(int id, string code)
        {
            var carWash = GetCarWash(id);
            // The && short-circuits, so CancelCode runs only on an existing car wash and a missing
            // one gives false.
            return carWash != null && carWash.CancelCode(code);
        }

        public CarWashPricesResult GetPrices(int id)
        {
            var carWash = GetCarWash(id);
            if (carWash != null)
            {
                return carWash.GetPrices();
            }
            else
            {
                return new CarWashPricesResult
                {
                    Success = false,
                    Message = "Carwash not found."
                };
            }
        }

        public bool SetPrices(int id, IReadOnlyList<CarWashPrice> prices)
        {
            var carWash = GetCarWash(id);
            // As with CancelCode, a missing car wash gives false without touching any prices.
            return carWash != null && carWash.SetPrices(prices);
        }

        public CarWashReportResult GetReport(int id)
        {
            var carWash = GetCarWash(id);
            if (carWash != null)
            {
                return carWash.GetReport();
            }
            else
            {
                return new CarWashReportResult
                {
                    Success = false,
                    Message = "Carwash not found."
                };
            }
        }
    }
}
