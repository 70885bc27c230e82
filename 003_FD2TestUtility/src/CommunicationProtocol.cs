/*
 * The protocol radios' numeric Tags, which MainWindow keeps as an int and compares with these values.
 */
namespace FD2TestUtility;

public enum CommunicationProtocol
{
    PCC = 1,
    PAM = 2,
    HyperPIB = 3,
    IFSF = 4,
    FD = 5
}
