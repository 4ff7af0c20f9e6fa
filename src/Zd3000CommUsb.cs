/*
 * Adds no members and, lacking a modifier, is internal; it inherits everything from Zd100CommUsb.
 */
namespace Velnoro.Devices
{
    class Zd3000CommUsb : Zd100CommUsb
    {
    }
}
