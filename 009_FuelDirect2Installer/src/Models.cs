/*
 * Declares two enumerations: the setup action to perform and the OleBridge architecture target.
 */
namespace FuelDirect2Installer;

public enum InstallMode
{
    Install,
    Upgrade,
    Repair,
    Remove
}

public enum OleBridgeArchitecture
{
    X86,
    X64,
    Both
}
