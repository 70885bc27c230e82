/*
 * Holds one tank delivery record: the product code, request date, tank number, the delivery's
 * start and end times, and paired start and end readings of volume, tc volume, water, temperature
 * and height. It has no behaviour beyond the constructor, and every field is public and can be
 * changed after construction.
 */
using System;

namespace SOLRENIX.AtgSides
{
    public class VeederRootTankDelivery
    {
        public string productcode;
        public DateTime daterequested;
        public DateTime startingtime;
        public DateTime endingtime;
        /// <summary>
        /// Readings come in starting and ending pairs, and no difference between a pair is stored
        /// on the record.
        /// </summary>
        public decimal startingvolume;
        public decimal startingtcvolume;
        public decimal startingwater;
        public decimal startingtemp;
        public decimal endingvolume;
        public decimal endingtcvolume;
        public decimal endingwater;
        public decimal endingtemp;
        public decimal startingheight;
        public decimal endingheight;
        public int vrtankid;

        /// <summary>
        /// Copies each argument unchecked into the field of the same name; most neighbouring
        /// parameters share a type, so swapped arguments still compile.
        /// </summary>
        public VeederRootTankDelivery(string productcode, DateTime daterequested, DateTime startingtime, DateTime endingtime,
                            decimal startingvolume, decimal startingtcvolume, decimal startingwater, decimal startingtemp,
                            decimal endingvolume, decimal endingtcvolume, decimal endingwater, decimal endingtemp,
                            decimal startingheight, decimal endingheight, int vrtankid)
        {
            this.productcode = productcode;
            this.daterequested = daterequested;
            this.startingtime = startingtime;
            this.endingtime = endingtime;
            this.startingvolume = startingvolume;
            this.startingtcvolume = startingtcvolume;
            this.startingwater = startingwater;
            this.startingtemp = startingtemp;
            this.endingvolume = endingvolume;
            this.endingtcvolume = endingtcvolume;
            this.endingwater = endingwater;
            this.endingtemp = endingtemp;
            this.startingheight = startingheight;
            this.endingheight = endingheight;
            this.vrtankid = vrtankid;
        }
    }
}
