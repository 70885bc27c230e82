/*
 * Names the Bennett pump types, numbered implicitly from 0.
 */
namespace SOLRENIX.Enums
{
    public enum BennettPumpType
    {
        /// <summary>
        /// US is 0 and so is the default value.
        /// </summary>
        US, World_Software_level, Mechanical_Dispenser_Interface, MPII_96D, T_92D_Pacific, T_99D, T_708, Pacific, Alternative_Fuel
    };
}
