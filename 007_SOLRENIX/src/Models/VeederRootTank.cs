/*
 * Holds one tank's configuration and its latest inventory reading, covering volumes, ullage,
 * height, water and temperature. Each tank also keeps a list of delivery records, and each
 * delivery gives the start and end readings for one tank.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SOLRENIX.Models
{
    public class VeederRootTank
    {
        public int tankid { get; set; }
        public decimal capacity { get; set; }
        public string tanklabel { get; set; }
        public string tankcompound { get; set; }
        public int tankproduct { get; set; }
        public string unitsVolume { get; set; }
        public decimal inventory { get; set; }
        public decimal inventorytc { get; set; }
        public decimal ullage { get; set; }
        public decimal height { get; set; }
        public decimal water { get; set; }
        public decimal temp { get; set; }
        public decimal watertemp { get; set; }
        public decimal watervol { get; set; }

        /// <summary>
        /// These are nullable so a tank that has never been polled can be told apart from one with
        /// a real timestamp.
        /// </summary>
        public DateTime? lastpoll { get; set; }
        public DateTime? lastdeliverypoll { get; set; }

        /// <summary>
        /// Deliveries is a public field rather than a property, initialised to an empty list.
        /// Json.NET serializes public fields by default, so it is still written out with the
        /// properties.
        /// </summary>
        public List<VeederRootTankDelivery> Deliveries = new List<VeederRootTankDelivery>();
    }
    public class VeederRootTankDelivery
    {
        public string productcode { get; set; }
        /// <summary>
        /// The delivery timestamps are non-nullable, so any that are never set stay at
        /// DateTime.MinValue.
        /// </summary>
        public DateTime daterequested { get; set; }
        public DateTime startingtime { get; set; }
        public DateTime endingtime { get; set; }
        public decimal startingvolume { get; set; }
        public decimal startingtcvolume { get; set; }
        public decimal startingwater { get; set; }
        public decimal startingtemp { get; set; }
        public decimal endingvolume { get; set; }
        public decimal endingtcvolume { get; set; }
        public decimal endingwater { get; set; }
        public decimal endingtemp { get; set; }
        public decimal startingheight { get; set; }
        public decimal endingheight { get; set; }
        /// <summary>
        /// vrtankid ties a delivery to a tank by id, and nothing here checks that it matches the
        /// owning tank's tankid.
        /// </summary>
        public int vrtankid { get; set; }
    }

}
