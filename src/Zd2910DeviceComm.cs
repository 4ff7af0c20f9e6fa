/*
 * Chooses the transport for a 2910 device from the device's communication type, then runs the base
 * password handshake through StartComnX, retrying once when it returns 0.
 */
using System;

namespace Velnoro.Devices
{
    /// <summary>
    /// ZD2910DeviceComm类，继承自Zd3000DeviceComm，
    /// 这个类只是为了一个通讯的切换而设置的，根据设备的通讯方式的不同而存在的
    /// </summary>
    internal class Zd2910DeviceComm : Zd3000DeviceComm
    {
        /// <summary>
        ///  开始通讯
        /// </summary>
        /// <returns></returns>
        public override Int32 StartComm()
        {
            // 新建一个指向ZdCommBase的连接
            if (Comm == null)
            {
                switch (this.Device.CommunicationType)
                {
                    case CommunicationType.Serial:
                        Comm = new Zd3000CommSerial();
                        break;
                    case CommunicationType.Usb:
                        // USB uses a fresh Zd100CommUsb here, rather than the static Zd3000CommUsb
                        // that the base class shares.
                        Comm = new Zd100CommUsb(); //usb通讯方式
                        break;
                    case CommunicationType.Tcp:
                        Comm = new Zd3000CommTcp();
                        break;
                    default:
                        Comm = null;
                        break;
                }
            }
            else
            {
                // An existing transport is closed and then reopened by StartComnX instead of being
                // replaced.
                ExitComm();
            }
            Int32 comnRes = StartComnX();
            // nRes == 0表示通讯失败，返回负数为设备的回复的错误值，正数表示是设备的合法值
            if (comnRes == 0)
            {
                // A zero result means the handshake failed, so it is tried exactly once more.
                comnRes = StartComnX();
            }
            return comnRes;
        }
    }
}
