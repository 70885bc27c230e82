// The COM client's part, as a script would do it with CreateObject("FuelDirect.Application"):
// gets, puts and queries against a running SOLRENIX whose FuelDirectSocketSerial POS port has a
// pump at position 1 (the pump board stand-in), a car wash with id 01 (the UniTec stand-in) and,
// where the config has an <ATG>, its tanks (the VR350 stand-in).
// The bridge reads its settings from SOLRENIX_OLE_BRIDGE_HOST/PORT/TIMEOUT_MS; unset ones point
// at this machine's port 9201.
using System.Runtime.InteropServices;
using FuelDirectOleBridge;

foreach (var (name, value) in new[] { ("HOST", "127.0.0.1"), ("PORT", "9201"), ("TIMEOUT_MS", "10000") })
    if (Environment.GetEnvironmentVariable("SOLRENIX_OLE_BRIDGE_" + name) == null)
        Environment.SetEnvironmentVariable("SOLRENIX_OLE_BRIDGE_" + name, value);

using var fd = new FuelDirectApplication();
void Show(string call, string reply) => Console.WriteLine(call + ": " + reply.TrimEnd().Replace("\r\n", " | "));

Show("SystemVersions", fd.SystemVersions);
fd.Authorize = "Pump No=1\nPayment=2\nPreset Amount=20.00";
Show("FuelingPositionInformation(1) after Authorize", fd.FuelingPositionInformation("1"));
fd.Stop = "1";
Show("FuelingPositionInformation(1) after Stop", fd.FuelingPositionInformation("1"));
try
{
    fd.Stop = "9";
}
catch (COMException ex)
{
    Show("Stop 9", ex.Message);
}
Show("ReadErrorQue", fd.ReadErrorQue);
Show("ClearErrorQue", fd.ClearErrorQue);

Show("CarWashRequestStatus", fd.CarWashRequestStatus);
fd.CarWashInformationRequest = "010|{\"programNumber\":1}";
string status;
do
{
    Thread.Sleep(200);
    status = fd.CarWashOperationStatus;
} while (status.StartsWith("Data=011"));
Show("CarWashOperationStatus", status);
Show("CarWashReadData", fd.CarWashReadData);

fd.TankMonitorStartReport = "0";
Show("TankMonitorReportStatus", fd.TankMonitorReportStatus);
Show("TankMonitorReport", fd.TankMonitorReport);
