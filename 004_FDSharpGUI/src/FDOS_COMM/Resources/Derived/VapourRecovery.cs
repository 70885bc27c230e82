/*
 * Tank gauge brands listed in frmPortSelect's ATG brand dropdown.
 */
namespace FDOS_COMM.Resources.Derived.VapourRecovery
{
    public enum ATGBrands { NO_BRAND = 0, VR350, VR250, INCON }
}
