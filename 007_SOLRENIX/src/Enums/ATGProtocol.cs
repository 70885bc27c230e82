/*
 * Names the protocols the program offers for tank gauge communication.
 */
namespace SOLRENIX.Enums
{
    public enum ATGProtocol
    {
        VR350,
        VR250,
        INCON
    }
}
