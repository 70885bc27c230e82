/*
 * The protocol radios' numeric Tags. MainWindow also tests the literals 1 (PCC) and 5 (FD).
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
