/*
 * Adds no members, so it behaves exactly as its base Zd100CommUsb for USB.
 */
namespace Velnoro.Devices
{
    internal class Zd2911CommUsb : Zd100CommUsb
    {
    }
}
