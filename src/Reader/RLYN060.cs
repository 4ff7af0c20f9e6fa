/*
 * Static P/Invoke wrapper over the native fingerprint-reader library loaded from Data\RLYN060.dll,
 * plus status, sound, LED and limit constants. Most wrappers return the library's int status and
 * turn any managed exception during the call into ERR_UNKNOWN. Initialize, Uninitialize,
 * RemoveAll, AdjustBrightness and AdjustSensor forward the call with no such guard. Native output
 * integers travel through pinned 4-byte arrays, which are read back as little-endian Int32 values,
 * and their handles are freed in finally. Image and template bytes sit in caller-allocated arrays
 * that the library fills or reads, and ImageBufferToBitmap turns a one-byte-per-pixel image into a
 * greyscale Bitmap.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace Velnoro.Devices.Reader
{
    /// <summary>
    /// Holds no instance state; every member is static or constant.
    /// </summary>
    public class RLYN060
    {
        public const int SV_NO_DETECT_FINGER = 0;
        public const int SV_DETECT_FINGER = 1;

        public const int SV_NOT_ENROLLED_ID = 0;
        public const int SV_ENROLLED_ID = 1;

        public const int SV_NOT_ENROLLED_FINGER_NUM = 0;
        public const int SV_ENROLLED_FINGER_NUM = 1;

        public const int LED_ENROLL_SUCCESS = 0x2;
        public const int LED_ENROLL_FAIL = 0x3;
        public const int LED_VERIFY_SUCCESS = 0x4;
        public const int LED_VERIFY_FAIL = 0x5;

        public const int SOUND_ENTER_FP = 0x0;
        public const int SOUND_LIFT_FP = 0x1;
        public const int SOUND_ENTER_FP_AGAIN = 0x2;
        public const int SOUND_ENTER_FP_TRY_AGAIN = 0x3;
        public const int SOUND_ENROLL_SUCCESS = 0x4;
        public const int SOUND_ENROLL_FAIL = 0x5;
        public const int SOUND_VERIFY_SUCCESS = 0x6;
        public const int SOUND_VERIFY_FAIL = 0x7;
        public const int SOUND_USB_CONNECTION_SUCCESS = 0x8;
        public const int SOUND_TIME_OUT = 0x9;
        public const int SOUND_BAD_QUALITY_TRY_AGAIN = 0x0a;

        public const int YN060DB_REG_MAX = 100000;

        public const int MAX_IDNUMBER = 100000;
        public const int MAX_FPNUMBER = 10;

        public const int FPDATA_SIZE = 498;

        /// <summary>
        /// Wrappers pass the native return value through unchanged, so success is ERR_SUCCESS and
        /// the negative codes below report failures.
        /// </summary>
        public const int ERR_SUCCESS = 0;

        public const int IS_MANAGER = 1;
        public const int IS_USER = 0;

        public const int ERR_MEMORY = -1;
        public const int ERR_INVALID_ID = -2;
        public const int ERR_INVALID_TEMPLATE = -3;

        public const int ERR_NOT_EMPTY = -4;
        public const int ERR_DISK_SIZE = -5;

        public const int ERR_NOT_USBDEV = -6;
        public const int ERR_INVALID_PARAMETER = -7;

        public const int ERR_FAIL_INIT_ENGINE = -8;
        public const int ERR_FAIL_MATCH_PROC = -9;
        public const int ERR_BAD_QUALITY = -11;

        public const int ERR_FAIL_GEN = -12;

        public const int ERR_FAIL_FILE_IO = -13;
        public const int ERR_ENROLLED_ID = -14;
        public const int ERR_ENROLLED_FINGER = -15;
        public const int ERR_INVALID_FINGERNUM = -16;
        public const int ERR_FAIL_MATCH = -17;
        public const int ERR_NOT_ENROLLED = -18;
        public const int ERR_DUPLICATED = -21;
        public const int ERR_FAST_RELEASE = -23;

        /// <summary>
        /// Used by every wrapper with a catch block when the call throws, and by SetDatabasePath
        /// for a null or empty path, which never reaches the library.
        /// </summary>
        public const int ERR_UNKNOWN = -30;
		public const int ERR_NO_FINGER_DETECTED = -31;

        public const int ERR_FP_FULL = -32;
        /// <summary>
        /// At one byte per pixel, as ImageBufferToBitmap reads the buffer, a full 512 x 480 image
        /// needs 245760 bytes.
        /// </summary>
        public const int IMAGE_WIDTH = 512;
        public const int IMAGE_HEIGHT = 480;

        /// <summary>
        /// The relative path is resolved by the platform's library search when the first native
        /// call runs; if the file cannot be loaded, that call throws DllNotFoundException.
        /// </summary>
        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_Initialize();

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_Uninitialize();

        [DllImport(@"Data\RLYN060.dll")] 
        private static extern int YN060_SetDatabasePath(string p_pszPath);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_IsFingerPress(IntPtr p_pnPressed);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_CaptureFingerImage(
            [MarshalAs(UnmanagedType.LPArray)]byte[] pImageBuf,
            IntPtr p_pnImageWidth,
            IntPtr p_pnImageHeight,
            IntPtr p_pnDetectResult);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_CreateTemplate(
            [MarshalAs(UnmanagedType.LPArray)]byte[] pImageBuf,
            Int32 p_nImageWidth,
            Int32 p_nImageHeight,
            [MarshalAs(UnmanagedType.LPArray)]byte[] pTemplate);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_GetTemplateForRegister(
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pTemplate1,
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pTemplate2,
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pTemplate3,
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pRegTem);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_ConvertTemplate(
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pTemplate1,
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pTemplate2);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_Enroll(
            [MarshalAs(UnmanagedType.LPArray)]byte[] p_pTemplate,
            IntPtr p_pnID,
            IntPtr p_pnFingerNum,
            IntPtr p_pnManager);

        /// <summary>
        /// Public and called directly, so unlike the wrapped calls, any load or marshaling failure
        /// reaches the caller as an exception.
        /// </summary>
        [DllImport(@"Data\RLYN060.dll")]
        public static extern int YN060_RemoveTemplate(Int32 p_nID, Int32 p_nFingerNum);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_RemoveAll();

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_GetEnrollCount();

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_SetDupCheck(Int32 p_nDupCheck);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_AdjustBrightness();

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_PlaySound(Int32 p_nSoundID);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_SetLedState(Int32 p_nLedState);

        [DllImport(@"Data\RLYN060.dll")]
        private static extern int YN060_AdjustSensor();

        /// <summary>
        /// Has no try/catch, so a DllNotFoundException or other marshaling failure propagates
        /// instead of becoming ERR_UNKNOWN; the same holds for Uninitialize, RemoveAll,
        /// AdjustBrightness and AdjustSensor.
        /// </summary>
        public static int Initialize()
        {
            return YN060_Initialize();
        }

        public static int Uninitialize()
        {
            return YN060_Uninitialize();
        }

        public static int SetDatabasePath(string path)
        {
            int nRet = ERR_UNKNOWN;

            if (!String.IsNullOrEmpty(path))
            {
                nRet = YN060_SetDatabasePath(path);
            }

            return nRet;
        }

        /// <summary>
        /// The native call writes an int through a pointer, so a 4-byte array is pinned to give it
        /// a fixed address and is decoded after the call.
        /// </summary>
        public static int IsFingerPress(out int pressed)
        {
            int nRet = ERR_UNKNOWN;
            pressed = 0;

            byte[] pPressed = new byte[4];

            GCHandle hPressed = GCHandle.Alloc(pPressed, GCHandleType.Pinned);

            try
            {
                IntPtr pnPressed = hPressed.AddrOfPinnedObject();

                nRet = YN060_IsFingerPress(pnPressed);

                // Reads back whatever the call left, even when nRet reports an error; the array
                // starts zeroed, so an untouched slot yields 0.
                pressed = new BinaryReader(new MemoryStream(pPressed)).ReadInt32();
            }
            catch (Exception)
            {
                nRet = ERR_UNKNOWN;
            }
            finally
            {
                // Freed in finally so the pin is released even after an exception; a leaked pinned
                // handle would keep the array fixed in the heap.
                hPressed.Free();
            }

            return nRet;
        }

        /// <summary>
        /// Uses the same pinned-slot scheme as IsFingerPress for three outputs. pImageBuf is passed
        /// as an array pointer, pinned only for the duration of the call, and its length is not
        /// checked here.
        /// </summary>
        public static int CaptureFingerImage(byte[] pImageBuf, out int imageWidth, out int imageHeight, out int detectResult)
        {
            int nRet = ERR_UNKNOWN;
            imageWidth = 0;
            imageHeight = 0;
            detectResult = 0;

            byte[] pImageWidth = new byte[4];
            byte[] pImageHeight = new byte[4];
            byte[] pDetectResult = new byte[4];

            GCHandle hImageWidth = GCHandle.Alloc(pImageWidth, GCHandleType.Pinned);
            GCHandle hImageHeight = GCHandle.Alloc(pImageHeight, GCHandleType.Pinned);
            GCHandle hDetectResult = GCHandle.Alloc(pDetectResult, GCHandleType.Pinned);

            try
            {
                IntPtr pnImageWidth = hImageWidth.AddrOfPinnedObject();
                IntPtr pnImageHeight = hImageHeight.AddrOfPinnedObject();
                IntPtr pnDetectResult = hDetectResult.AddrOfPinnedObject();

                nRet = YN060_CaptureFingerImage(pImageBuf, pnImageWidth, pnImageHeight, pnDetectResult);

                // Width and height come back decoded, in the form CreateTemplate and
                // ImageBufferToBitmap take as their size arguments.
                imageWidth = new BinaryReader(new MemoryStream(pImageWidth)).ReadInt32();
                imageHeight = new BinaryReader(new MemoryStream(pImageHeight)).ReadInt32();
                detectResult = new BinaryReader(new MemoryStream(pDetectResult)).ReadInt32();
            }
            catch (Exception)
            {
                nRet = ERR_UNKNOWN;
            }
            finally
            {
                hImageWidth.Free();
                hImageHeight.Free();
                hDetectResult.Free();
            }

            return nRet;
        }

        /// <summary>
        /// All buffers are caller-allocated and passed as array pointers; no sizes are checked
        /// before the library reads the image or writes the template.
        /// </summary>
        public static int CreateTemplate(byte[] pImageBuf, int imageWidth, int imageHeight, byte[] pTemplate)
        {
            int nRet = ERR_UNKNOWN;

            try
            {
                nRet = YN060_CreateTemplate(pImageBuf, imageWidth, imageHeight, pTemplate);
            }
            catch (Exception)
            {
                nRet = ERR_UNKNOWN;
            }

            return nRet;
        }

        /// <summary>
        /// Forwards three template buffers and the output buffer pRegTemplate, which the library
        /// fills.
        /// </summary>
        public static int GetTemplateForRegister(byte[] pTmeplate1, byte[] pTmeplate2, byte[] pTmeplate3, byte[] pRegTemplate)
        {
            int nRet = ERR_UNKNOWN;

            try
            {
                nRet = YN060_GetTemplateForRegister(pTmeplate1, pTmeplate2, pTmeplate3, pRegTemplate);
            }
            catch (Exception)
            {
                nRet = ERR_UNKNOWN;
            }

            return nRet;
        }

        /// <summary>
        /// Forwards both buffers; which one is read and which is written is decided by the library.
        /// </summary>
        public static int ConvertTemplate(byte[] pTmeplate1, byte[] pTmeplate2)
        {
            int nRet = ERR_UNKNOWN;

            try
            {
                nRet = YN060_ConvertTemplate(pTmeplate1, pTmeplate2);
            }
            catch (Exception)
            {
                nRet = ERR_UNKNOWN;
            }

            return nRet;
        }

        /// <summary>
        /// id, fingerNumber and manager are both inputs and outputs: their current values are
        /// copied into pinned slots, the library may change them, and the slots are read back into
        /// the ref arguments.
        /// </summary>
        public static int Enroll(byte[] pTemplate, ref int id, ref int fingerNumber, ref int manager)
        {
            int nRet = ERR_UNKNOWN;

            // BitConverter.GetBytes uses host byte order while BinaryReader reads little-endian,
            // so the round trip matches on little-endian hosts; for example, id 7 becomes 07 00 00
            // 00 and reads back as 7.
            byte[] pId = BitConverter.GetBytes(id);
            byte[] pFingerNum = BitConverter.GetBytes(fingerNumber);
            byte[] pManager = BitConverter.GetBytes(manager);

            GCHandle hId = GCHandle.Alloc(pId, GCHandleType.Pinned);
            GCHandle hFingerNum = GCHandle.Alloc(pFingerNum, GCHandleType.Pinned);
            GCHandle hManager = GCHandle.Alloc(pManager, GCHandleType.Pinned);

            try
            {
                IntPtr pnId = hId.AddrOfPinnedObject();
                IntPtr pnFingerNum = hFingerNum.AddrOfPinnedObject();
                IntPtr pnManager = hManager.AddrOfPinnedObject();

                nRet = YN060_Enroll(pTemplate, pnId, pnFingerNum, pnManager);

                // The ref arguments are overwritten even when nRet is an error; a slot the library
                // left alone returns the value passed in.
                id = new BinaryReader(new MemoryStream(pId)).ReadInt32();
                fingerNumber = new BinaryReader(new MemoryStream(pFingerNum)).ReadInt32();
                manager = new BinaryReader(new MemoryStream(pManager)).ReadInt32();
            }
            catch (Exception)
            {
                nRet = ERR_UNKNOWN;
            }
            finally
            {
                hId.Free();
                hFingerNum.Free();
                hManager.Free();
            }

            return nRet;
        }

        public static int RemoveAll()
        {
            return YN060_RemoveAll();
        }

        public static int AdjustBrightness()
        {
            return YN060_AdjustBrightness();
        }

        public static int AdjustSensor()
        {
            return YN060_AdjustSensor();
        }

        /// <summary>
        /// Draws each pixel as a 1x1 rectangle, so a full-size image takes one FillRectangle call
        /// per byte. The buffer is read row by row: pixel (j, i) is byte i * width + j, so column
        /// 10 of row 2 at width 512 is byte 1034. A buffer shorter than width * height throws
        /// IndexOutOfRangeException. The caller owns the returned Bitmap and must dispose it; the
        /// Graphics and brush are disposed when the method returns.
        /// </summary>
        public static Bitmap ImageBufferToBitmap(byte[] imageBuffer, int width, int height)
        {
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);

            using Graphics gra = Graphics.FromImage(bmp);

            using SolidBrush brush = new SolidBrush(Color.White);

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    int value = imageBuffer[i * width + j];
                    // Grey level: one byte becomes equal red, green and blue, so 200 gives (200,
                    // 200, 200).
                    brush.Color = Color.FromArgb(value, value, value);
                    gra.FillRectangle(brush, j, i, 1, 1);
                }
            }


            return bmp;
        }
    }
}
