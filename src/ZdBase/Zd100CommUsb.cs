/*
 * Finds the device's USB disk and carries protocol frames over it as SCSI commands issued through
 * Windows DeviceIoControl. Open scans all drives and keeps the first matching one that it can
 * open. SendData and RecvData both go through PassThrough, which builds the pass-through request
 * around the caller's buffer. A transfer is all or nothing: success reports the full size and
 * failure reports 0.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Velnoro.Devices
{
    //Summary:   基于USB的通讯。设备在USB上是一个可移动盘（容量53248字节，根目录有DEVICEINFO.txt），
    //           Open找到并打开这个盘，收发经系统的SCSI直通(IOCTL_SCSI_PASS_THROUGH_DIRECT)。
    //           缓冲区前CmdLen字节是命令块，其余是数据；CmdLen为0时整个缓冲区作为写(EF 13)/读(EF 14)命令块的数据。
    //           读到的数据放在缓冲区开头。
    internal class Zd100CommUsb : ZdCommBase
    {
        private const uint IOCTL_SCSI_PASS_THROUGH_DIRECT = 0x4D014;
        //设备盘的容量
        private const long DiskSize = 53248;

        //打开的盘
        private SafeFileHandle handle;

        /// <summary>
        /// Laid out field for field like the Windows SCSI_PASS_THROUGH_DIRECT structure, because
        /// DeviceIoControl reads and writes it directly. SenseInfoLength stays 0, so no sense data
        /// is requested.
        /// </summary>
        private unsafe struct ScsiPassThroughDirect
        {
            public ushort Length;
            public byte ScsiStatus, PathId, TargetId, Lun, CdbLength, SenseInfoLength, DataIn;
            public uint DataTransferLength, TimeOutValue;
            public IntPtr DataBuffer;
            public uint SenseInfoOffset;
            public fixed byte Cdb[16];
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code, ref ScsiPassThroughDirect inBuffer, int inSize, ref ScsiPassThroughDirect outBuffer, int outSize, out int returned, IntPtr overlapped);

        public override void Close()
        {
            if (handle != null)
            {
                handle.Close();
                handle = null;
            }
        }

        public override bool Open()
        {
            Close();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    // drive.Name has the form "E:\", so trimming the backslash gives the raw
                    // volume path \\.\E: for CreateFile. If a matching drive fails to open, its
                    // handle is closed and the scan moves on to the next drive.
                    if ((drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.CDRom) && drive.IsReady
                        && drive.TotalSize == DiskSize && File.Exists(Path.Combine(drive.RootDirectory.FullName, "DEVICEINFO.txt")))
                    {
                        //GENERIC_READ|GENERIC_WRITE, FILE_SHARE_READ|FILE_SHARE_WRITE, OPEN_EXISTING
                        handle = CreateFile(@"\\.\" + drive.Name.TrimEnd('\\'), 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                        if (!handle.IsInvalid) return true;
                        Close();
                    }
                }
            }
            catch
            {
            }
            Close();
            return false;
        }

        public override int SendData(ref byte[] buffer, int size, int timeout)
        {
            return PassThrough(buffer, size, timeout, false) ? size : 0;
        }

        public override int RecvData(ref byte[] buffer, int size, int timeout)
        {
            // Unlike the TCP transport, the data is read into the caller's own array, which must
            // hold at least size bytes.
            return PassThrough(buffer, size, timeout, true) ? size : 0;
        }

        private unsafe bool PassThrough(byte[] buffer, int size, int timeout, bool read)
        {
            if (handle == null) return false;
            int offset = CmdLen, dataLen = size - offset;
            ScsiPassThroughDirect sptd = new ScsiPassThroughDirect();
            sptd.Length = (ushort)sizeof(ScsiPassThroughDirect);
            sptd.CdbLength = (byte)(offset > 0 ? offset : 8);
            sptd.DataIn = (byte)(read ? 1 : 0); //SCSI_IOCTL_DATA_IN / SCSI_IOCTL_DATA_OUT
            sptd.DataTransferLength = (uint)dataLen;
            // TimeOutValue is in seconds, rounded down but never below 1: a timeout of 500 ms
            // gives 1, and 10000 ms gives 10.
            sptd.TimeOutValue = (uint)Math.Max(1, timeout / 1000);
            for (int i = 0; i < offset; i++) sptd.Cdb[i] = buffer[i];
            if (offset == 0)
            {
                sptd.Cdb[0] = 0xEF;
                sptd.Cdb[1] = (byte)(read ? 0x14 : 0x13);
                // The data length goes into bytes 4 and 5 in little-endian order: a dataLen of
                // 4660 (0x1234) gives Cdb[4] = 0x34 and Cdb[5] = 0x12.
                sptd.Cdb[4] = (byte)dataLen;
                sptd.Cdb[5] = (byte)(dataLen >> 8);
            }
            int returned;
            // fixed pins the array so the driver can transfer straight into or out of it for the
            // length of the synchronous call. For writes, the data begins after the command block.
            fixed (byte* data = buffer)
            {
                sptd.DataBuffer = (IntPtr)(read ? data : data + offset);
                // The same structure serves as both input and output, so ScsiStatus is the value
                // the driver returned. Any status other than 0 counts as failure.
                return DeviceIoControl(handle, IOCTL_SCSI_PASS_THROUGH_DIRECT, ref sptd, sptd.Length, ref sptd, sptd.Length, out returned, IntPtr.Zero)
                    && sptd.ScsiStatus == 0;
            }
        }
    }
}
