using SOLRENIX.Models;
using AlteRel;

namespace SOLRENIX
{
    public class DispenserUtilities
    {
        public static int getDispenserStatus(List<DispenserChannel> channels, int dispenserid)
        {
            try
            {
                Dispenser dispenser = getDispenser(channels, dispenserid);
                if (dispenser != null)
                {
                    if (dispenser.LoggedOn)
                    {
                        if (dispenser.Stopped)
                        {
                            return 8;
                        }
                        else if (dispenser.SaleReady)
                        {
                            return 3;
                        }
                        else if (dispenser.FuelFlowing)
                        {
                            return 2;
                        }
                        else if (dispenser.Armed)
                        {
                            return 9;
                        }
                        else if (dispenser.OffHook)
                        {
                            return 5;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }

            }
            catch (Exception)
            {
                return 6;
            }

            return 6;
        }

        public static int getTargetChannelId(int dispenserId)//target the correct channel object based on the requested dispenser id
        {
            return (dispenserId - 1) / 16 + 1;
        }
        public static int getChannelDispenserId(int dispenserId) //target the correct dispenser id based on the requested dispenser id
        {
            return (dispenserId - 1) % 16 + 1;
        }

        public static Dispenser getDispenser(List<DispenserChannel> channels, int dispenserId) //Получает диспенсер
        {
            try
            {

                if (dispenserId > 0)
                {
                    var targetchannel = getTargetChannelId(dispenserId); //target the correct channel object based on the requested dispenser id
                    var channelDispenserId = getChannelDispenserId(dispenserId); //target the correct dispenser id based on the requested dispenser id
                    var target = channels.Find(dc => dc.channelId == targetchannel); //find the channel object based on the channel id
                    if (target != null) //if the channel object is found  try to find the dispenser object based on the dispenser id
                    {
                        return target.dispensers.Find(d => d.dispenserId == channelDispenserId); //find the dispenser object based on the dispenser id
                    }
                }

            }
            catch (Exception e)
            {
                Utils.LogMsg("GDM-getDispenser", Program.logfile, e, 0, DateTime.Now, true, true);
            }
            return null;

        }
    }
}
