// PLACEHOLDER: being written (USB transport)
namespace Velnoro.Devices {
 internal class Zd100CommUsb : ZdCommBase { public override void Close(){} public override bool Open(){return false;} public override int SendData(ref byte[] b,int s,int t){return 0;} public override int RecvData(ref byte[] b,int s,int t){return 0;} }
}
