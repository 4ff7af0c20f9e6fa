// PLACEHOLDER: being written (ZD100 protocol)
namespace Velnoro.Devices {
 internal class Zd100DeviceComm : ZdDeviceCommBase { public override int StartComm(){return 0;} public override void ExitComm(){} public override bool SearchBaudrate(){return false;} public override int SendData(ref byte[] d,int s){return 0;} public override int RecData(ref byte[] d,int s,int t){return 0;} public override bool SendCommand(ZdDeviceCommand c,int t){return false;} public override ResAckType ReceiveAck(ref ulong d,int t){return ResAckType.Undefined;} }
}
