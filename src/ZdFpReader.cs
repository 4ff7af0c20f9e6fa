/*
 * Wraps a native fingerprint library, reached through one fp entry point, and keeps a flat
 * template database file beside it. Open reads the slot count and sensor kind from the library and
 * calls FP_OPEN. It then loads the file into both the library's match buffer (pMatchData) and the
 * managed fpInfos list, one FEATURE_SIZE record per slot. Enrollment runs EnrollStart, then
 * EnrollNth per sample, then EnrollEnd, which stores the merged template through Save; identify,
 * verify and delete also write the affected slot back to the file. SensorPrepro chooses between
 * library-side feature extraction (SFM) and raw 256×256 image calls (SMP). A separate helper
 * probes removable drives for a device volume.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace Velnoro.Devices
{
    /// <summary>
    /// this class created for fingerprint
    /// </summary>
    public class ZdFpReader
    {
        #region Native
        /// <summary>
        /// Selectors for the single native fp call; the meaning of Param1 to Param3 depends on the
        /// selector, and the call sites below pass buffer addresses, slot positions or a sample
        /// number.
        /// </summary>
        private enum FunctionCode
        {
            FP_OPEN = 1,
            FP_CLOSE = 2,
            FP_GETENROLLCOUNT = 5,
            FP_GETEMPTYPOS = 6,
            FP_ISENROLLEDPOS = 7,
            FP_SETFPDATA = 11,
            FP_GETFPDATA = 12,
            FP_CONVERT256 = 13,
            FP_FPCHECK256 = 14,
            FP_PROCESS256 = 22,
            FP_ENROLLSTART = 31,
            FP_ENROLLNTH256 = 33,
            FP_ENROLLNTHFPDATA = 34,
            FP_ENROLLMERGE = 35,
            FP_IDENTIFYFPDATA = 43,
            FP_VERIFYFPDATA = 44,
            FP_IDENTIFYIMAGE256 = 45,
            FP_VERIFYIMAGE256 = 46,
            FP_DELETE = 51,
            FP_DELETEALL = 52,
            FP_CONVERT_FPDATA_ENDIAN = 56,
            FP_SEN_ADJUST = 60,
            FP_SEN_CAPTURE = 61,
            FP_SEN_ISFINGER = 62,
            FP_SEN_GETIMG = 63,
            FP_SEN_GETFEATURE = 64,
            FP_SEN_SETIMG = 69,
            FP_GETLIBVER = 100,
            FP_GETMATCHDATA = 1000
        }
        /// <summary>
        /// Every native operation goes through this one export; buffer addresses are passed as int
        /// by casting IntPtr, and a negative return is treated as an error throughout the class.
        /// </summary>
        [DllImport("Data\\SFE.dll", CharSet = CharSet.Auto, SetLastError = true)]
        extern static int fp(FunctionCode FuncNo, int Param1, int Param2, int Param3);
        /// <summary>
        /// One palette entry; Pack = 1 and four byte fields give exactly 4 bytes in blue, green,
        /// red, reserved order, matching a BMP colour table entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct RGBQUAD
        {
            public byte rgbBlue;
            public byte rgbGreen;
            public byte rgbRed;
            public byte rgbReserved;
        }
        /// <summary>
        /// In-memory image of a complete 8-bit BMP: 14-byte file header, 40-byte info header,
        /// 1024-byte palette and 65536 pixel bytes, 66614 bytes in all. Every field is a fixed-size
        /// byte array, so no padding appears and multi-byte values are filled as raw bytes.
        /// ImageEnroll also uses it to parse a caller's bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        internal struct SBSFE_BITMAP
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] bfType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] bfSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] bfReserved1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] bfReserved2;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] bfOffBits;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biWidth;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biHeight;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] biPlanes;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public byte[] biBitCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biCompression;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biSizeImage;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biXPelsPerMeter;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biYPelsPerMeter;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biClrUsed;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] biClrImportant;
            /// <summary>
            /// 256 entries × 4 bytes = 1024 bytes; GetImage fills entry i with (i, i, i).
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public RGBQUAD[] bmiColors;
            /// <summary>
            /// 256 × 256 pixels at one byte each, the same size as pImage256 and Img256.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 65536)]
            public byte[] img256;
        }
        #endregion
        #region Field
        /// <summary>
        /// Bytes per database record and per template; slot n starts at n × 1404 in the file and in
        /// pMatchData.
        /// </summary>
        private const int FEATURE_SIZE = 1404;
        /// <summary>
        /// Exclusive upper bound for the SearchUnusedID scan.
        /// </summary>
        private const uint MaxId = 999999999;
        /// <summary>
        /// Exclusive bound in finger-number scans, so numbers 0 through 254 are searched and 255
        /// never is.
        /// </summary>
        private const byte MaxFingerNum = 255;
        /// <summary>
        /// Slot count; it stays 1 until Open sets it from the library. It is also the "not found"
        /// and "full" sentinel returned by GetPos and EmptyPos.
        /// </summary>
        private int RegMax = 1;
        /// <summary>
        /// Set by Open from the top bit of the sensor info; true selects the SFM branches, false
        /// the SMP branches.
        /// </summary>
        private bool SensorPrepro = false;
        /// <summary>
        /// Opened and closed inside Open, Save and DeleteAll rather than held for the object's
        /// lifetime, and reassigned on each open.
        /// </summary>
        private System.IO.FileStream Database;
        /// <summary>
        /// One FPINFO per loaded record, with the list index equal to the slot position; Open and
        /// Save(int, byte[]) rebuild it from the file.
        /// </summary>
        private List<FPINFO> fpInfos = new List<FPINFO>();
        /// <summary>
        /// Managed copy of the last 256×256 image; GetImage copies into it, and SetImage replaces
        /// it with the caller's array.
        /// </summary>
        private byte[] Img256 = new byte[65536];
        /// <summary>
        /// Slot positions written by GetPosID; only the first count entries it returns are
        /// meaningful.
        /// </summary>
        private int[] IDFingers = new int[256];
        /// <summary>
        /// Database path stored by Open and reopened by every later write.
        /// </summary>
        private string FileName = string.Empty;
        /// <summary>
        /// Feature and template buffer shared with the library, sized by FPINFO's marshalled size.
        /// GetFPINFOData reads FEATURE_SIZE bytes from it, so that size must be at least 1404.
        /// </summary>
        private IntPtr pFeature = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FPINFO)));
        /// <summary>
        /// 65536-byte raw image buffer passed to the image calls.
        /// </summary>
        private IntPtr pImage256 = Marshal.AllocHGlobal(65536);
        /// <summary>
        /// Receives a 4-byte similarity value from the identify calls.
        /// </summary>
        private IntPtr pSimilarity = Marshal.AllocHGlobal(4);
        /// <summary>
        /// Address of the library's own match buffer, obtained in Open; it is zero until then, and
        /// the Save overload with data overwrites it with the file contents.
        /// </summary>
        private IntPtr pMatchData = IntPtr.Zero;

         /// <summary>
         /// Returns the live list, not a copy, so callers see the contents that each reload
         /// rebuilds in place.
         /// </summary>
         public List<FPINFO> FpInfo
        {
            get { return fpInfos; }
        }
       
        #endregion

        #region Utility Method
        /// <summary>
        /// Copies length bytes starting at startIndex into unmanaged memory and marshals them as T.
        /// Null or empty input yields default(T). A range past the end of bytes, or a marshalling
        /// failure, surfaces as a plain Exception carrying the inner message. Example: Open reads
        /// slot 2 with startIndex 2808 and length 1404.
        /// </summary>
        private static T BytesToStruct<T>(byte[] bytes, int startIndex, int length)
        {
            if (bytes == null)
                return default(T);
            if (bytes.Length <= 0)
                return default(T);
            IntPtr structPtr = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(bytes, startIndex, structPtr, length);
                return (T)Marshal.PtrToStructure(structPtr, typeof(T));
            }
            catch (Exception ex)
            {
                throw new Exception("Error in BytesToStruct ! " + Environment.NewLine + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(structPtr);
            }
        }
      
        /// <summary>
        /// Inverse of BytesToStruct: marshals structObj into a size-byte block and copies it out.
        /// Callers pass the size explicitly, either FEATURE_SIZE or Marshal.SizeOf of the struct.
        /// </summary>
        private static byte[] StructToBytes(object structObj, int size)
        {
            IntPtr structPtr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structObj, structPtr, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(structPtr, bytes, 0, size);
                return bytes;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in StructToBytes ! " + Environment.NewLine + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(structPtr);
            }
        }
        #endregion
        #region Opreate Method

        /// <summary>
        /// open fp DB port
        /// </summary>
        /// <param name="strDBFileName">fp db file</param>
        /// <param name="nSensorType"></param>
        /// <returns></returns>
        public int Open(string strDBFileName, int nSensorType)
        {
            // FP_GETLIBVER writes two 4-byte values through these temporary buffers, which are
            // freed right after reading.
            IntPtr ptrLibVer = Marshal.AllocHGlobal(4);
            IntPtr ptrSensorInfo = Marshal.AllocHGlobal(4);
            int inRet = fp(FunctionCode.FP_GETLIBVER, (int)ptrLibVer, (int)ptrSensorInfo, 0);

            Int32 version = Marshal.ReadInt32(ptrLibVer);
            Int32 sensorInfo = Marshal.ReadInt32(ptrSensorInfo);
            Marshal.FreeHGlobal(ptrLibVer);
            Marshal.FreeHGlobal(ptrSensorInfo);

            // The low 31 bits give the slot count and the top bit the sensor kind; for example,
            // sensorInfo 0x800003E8 gives RegMax 1000 with SensorPrepro true, and 0x000003E8 gives
            // 1000 with false.
            RegMax = sensorInfo & 0x7FFFFFFF;
            SensorPrepro = (((sensorInfo) & 0x80000000) != 0);

            // Any nonzero result from opening the sensor is returned unchanged, before the file is
            // touched.
            int ret = fp(FunctionCode.FP_OPEN, nSensorType, 0, 0);

            if (ret != 0) return ret;

            // The library returns the address of its match buffer as an int; file records are
            // later copied there unchanged, slot for slot.
            pMatchData = (IntPtr)fp(FunctionCode.FP_GETMATCHDATA, 0, 0, 0);
            FileName = strDBFileName;

            // Closes a stream left from an earlier Open before the path is reopened.
            if (Database != null && System.IO.File.Exists(strDBFileName)) Database.Close();

            try
            {
                // A new or empty file is filled with RegMax zeroed records, e.g. 1000 × 1404 =
                // 1,404,000 bytes, so every slot exists and reads as empty.
                Database = System.IO.File.Open(strDBFileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                if (Database.Length == 0)
                {
                    byte[] bt = new byte[RegMax *FEATURE_SIZE];
                    Database.Write(bt, 0, bt.Length);
                    Database.Flush();
                }
            }
            catch
            {
                // Any exception while opening or sizing the file becomes -101.
                return -101;   // DB Open Error
            }

            int length = (int)Database.Length;

            // Load DB
            if (length > RegMax * FEATURE_SIZE) length = RegMax * FEATURE_SIZE;

            // A longer file is capped at RegMax records, and integer division drops a partial
            // record: 2000 bytes with RegMax 2 gives AllNum 1, while all 2000 bytes still go to
            // pMatchData.
            int AllNum = length / FEATURE_SIZE;

            if (AllNum > 0)
            {
                // Reads the capped length in one call, mirrors it into the library buffer, then
                // decodes each 1404-byte slice into fpInfos in slot order.
                byte[] dblength = new byte[length];
                Database.Read(dblength, 0, length);

                Marshal.Copy(dblength, 0, pMatchData, length);

                fpInfos.Clear();
                for (int i = 0; i < AllNum; i++)
                {
                    FPINFO finfo = new FPINFO();
                    finfo = BytesToStruct<FPINFO>(dblength, i * FEATURE_SIZE, FEATURE_SIZE);
                    fpInfos.Add(finfo);
                }
                // Trims the file to the capped length. When AllNum is 0 none of this loading runs,
                // and fpInfos keeps its earlier contents.
                Database.SetLength(length);
                Database.Close();
            }
            return 0;
        }
        /// <summary>
        /// close fp sensor
        /// </summary>
        /// <returns></returns>
        public int Close()
        {
            // The FP_CLOSE result is returned, and exceptions from the call or the frees are
            // swallowed, so ret stays 0 if fp itself threw.
            int ret = 0;
            try
            {
                ret = fp(FunctionCode.FP_CLOSE, 0, 0, 0);
                // Memory Free

                if (pFeature != IntPtr.Zero) Marshal.FreeHGlobal(pFeature);
                // These buffers are allocated at construction and Open does not reallocate them,
                // so an instance cannot be reopened after Close; zeroing the fields stops a second
                // Close from freeing them twice.
                if (pImage256 != IntPtr.Zero) Marshal.FreeHGlobal(pImage256);
                if (pSimilarity != IntPtr.Zero) Marshal.FreeHGlobal(pSimilarity);
                pFeature = pImage256 = pSimilarity = pMatchData = IntPtr.Zero;   // pMatchData belongs to SFE.dll
            }
            catch
            {
            }
            return ret;
        }
        /// <summary>
        /// get finger position by id and fingers
        /// </summary>
        /// <param name="nID"></param>
        /// <param name="nFingerNum"></param>
        /// <returns></returns>
        private int GetPos(uint nID, byte nFingerNum)
        {
            // Linear scan over the first RegMax entries for a valid record matching both ID and
            // finger number. It returns RegMax when none matches, e.g. 1000 with RegMax 1000, so
            // fpInfos is expected to hold RegMax entries.
            int i;
            for (i = 0; i < RegMax; i++)
            {
                if (fpInfos[i].Valid > 0 && fpInfos[i].ID == nID && fpInfos[i].FingerNum == nFingerNum)
                {
                    break;
                }
            }
            return i;
        }
        /// <summary>
        /// get finger position by id
        /// </summary>
        /// <param name="nID"></param>
        /// <returns></returns>
        private int GetPosID(uint nID)
        {
            // Collects the position of every valid slot with this ID into a fresh IDFingers, in
            // slot order, and returns how many it found.
            int i;
            int j = 0;
            IDFingers = new int[256];
            for (i = 0; i < RegMax; i++)
            {
                if (fpInfos[i].Valid > 0 && fpInfos[i].ID == nID) IDFingers[j++] = i;
            }
            return j;
        }
        /// <summary>
        /// save template data by postion and enrolldata
        /// </summary>
        /// <param name="nPos"></param>
        /// <returns></returns>
        private void Save(int nPos)
        {
            // pos save
            Database = File.Open(FileName, FileMode.Open, FileAccess.Write);
            // Persists one slot from the library's match buffer rather than from fpInfos: the file
            // length is copied out of pMatchData, then bytes nPos×1404 through nPos×1404+1403 are
            // written at the same offset. FileMode.Open needs the file to exist, and fpInfos is
            // not rebuilt here.
            Database.Seek(nPos * FEATURE_SIZE, SeekOrigin.Begin);
            int len = (int)Database.Length;
            byte[] database = new byte[len];
            byte[] infodata = new byte[FEATURE_SIZE]; // Finger Data

            Marshal.Copy(pMatchData, database, 0, len);
            Array.Copy(database, nPos * FEATURE_SIZE, infodata, 0, FEATURE_SIZE);
            Database.Write(infodata, 0, FEATURE_SIZE);

            Database.Flush();
            Database.Close();
        }
        /// <summary>
        /// save infodate to local databasefile
        /// </summary>
        /// <param name="nPos">position</param>
        /// <param name="data">data</param>
        public void Save(int nPos, byte[] data)
        {
            // Writes data at offset nPos×1404; data may span several slots, as with DeleteAll.
            // Example: nPos 3 writes at byte 4212. The whole file is then reread from the start
            // into pMatchData and fpInfos and trimmed.
            Database = File.Open(FileName, FileMode.Open, FileAccess.ReadWrite);
            Database.Seek(nPos * FEATURE_SIZE, SeekOrigin.Begin);
            Database.Write(data, 0, data.Length);
            Database.Flush();
            Database.Seek(0, SeekOrigin.Begin);
            int length = (int)Database.Length;
            // Same cap as in Open, so the library buffer and the list never take more than RegMax
            // records.
            if (length > RegMax * FEATURE_SIZE) length = RegMax * FEATURE_SIZE;
            int AllNumFinger = length / FEATURE_SIZE;
            byte[] dblength = new byte[length];
            Database.Read(dblength, 0, length);

            // After this copy the library matches against the updated record set without a reopen.
            Marshal.Copy(dblength, 0, pMatchData, length);
            fpInfos.Clear();
            for (int i = 0; i < AllNumFinger; i++)
            {
                FPINFO finfo = new FPINFO();
                finfo = BytesToStruct<FPINFO>(dblength, i * FEATURE_SIZE, FEATURE_SIZE);
                fpInfos.Add(finfo);
            }
            Database.SetLength(length);
            Database.Close();
        }
        /// <summary>
        /// Delete enroll data by ID and FingerNum
        /// </summary>
        /// <param name="nID"></param>
        /// <param name="nFingerNum"></param>
        /// <returns></returns>
        public int Delete(uint nID, byte nFingerNum)
        {
            // The sentinel RegMax means no valid slot holds this ID and finger.
            int pos = GetPos(nID, nFingerNum);
            if (pos == RegMax)
                return -3;   // ID Not Found

            // The library slot is cleared first, without checking the result. A zeroed record is
            // then written, so the file and fpInfos show the slot as empty to EmptyPos.
            fp(FunctionCode.FP_DELETE, pos, 0, 0);

            byte[] infodata = new byte[FEATURE_SIZE]; // Finger Data
            Save(pos, infodata);
            return 0;
        }
        /// <summary>
        /// Delete enroll data only by ID
        /// </summary>
        /// <param name="nID"></param>
        /// <returns></returns>
        public int DeleteID(uint nID)
        {
            // Each matching slot is cleared the same way. Save does not touch IDFingers, so the
            // collected positions hold for the whole loop, though every iteration rewrites and
            // reloads the database.
            int nIDFingerNum = GetPosID(nID);
            if (nIDFingerNum == 0)
                return -3;   // ID Not Found

            for (int i = 0; i < nIDFingerNum; i++)
            {
                fp(FunctionCode.FP_DELETE, IDFingers[i], 0, 0);

                byte[] infodata = new byte[FEATURE_SIZE]; // Finger Data
                Save(IDFingers[i], infodata);
            }
            return 0;
        }
        /// <summary>
        /// Delete all
        /// </summary>
        /// <returns></returns>
        public int DeleteAll()
        {
            fp(FunctionCode.FP_DELETEALL, 0, 0, 0);
            // FileMode.Open needs the file created by Open; the method returns 0 whatever
            // FP_DELETEALL reports.
            Database = File.Open(FileName, FileMode.Open, FileAccess.Write);
            Database.SetLength(0);
            Database.Close();
            byte[] bt = new byte[RegMax * FEATURE_SIZE];
            Save(0, bt);   // empty DB of RegMax entries, as Open lays it, into pMatchData and fpInfos
            return 0;
        }
        /// <summary>
        /// sensor adjust
        /// </summary>
        /// <returns></returns>
        public int AdjustSensor()
        {
            // Negative library codes pass through, and any non-negative result becomes 0.
            int retFP = fp(FunctionCode.FP_SEN_ADJUST, 0, 0, 0);
            if (retFP < 0) return retFP;
            return 0;
        }
        /// <summary>
        /// Sensor Capture
        /// </summary>
        /// <returns></returns>
        public int Capture()
        {
            // Same mapping as AdjustSensor: negative codes pass through, everything else is 0.
            int retFP = fp(FunctionCode.FP_SEN_CAPTURE, 0, 0, 0);
            return (retFP < 0) ? retFP : 0;
        }
        /// <summary>
        /// Check Finger on the FP Sensor
        /// </summary>
        /// <returns></returns>
        public int IsFinger()
        {
            // Returns the library result unchanged on both paths; non-negative values carry the
            // library's finger-present answer.
            int retFP = fp(FunctionCode.FP_SEN_ISFINGER, 0, 0, 0);
            if (retFP < 0) return retFP;
            return retFP;
        }
        /// <summary>
        /// Get Bitmap Image
        /// </summary>
        /// <returns></returns>
        public Bitmap GetImage()
        {
            // A negative result gives null. Otherwise 65536 bytes are copied from pImage256 and
            // wrapped in an 8-bit grey BMP that GDI+ decodes.
            int retFP = fp(FunctionCode.FP_SEN_GETIMG, (int)pImage256, 0, 0);
            if (retFP < 0) return null;
            // After SetImage, Img256 may be the caller's array, and this copy then overwrites it.
            Marshal.Copy(pImage256, Img256, 0, Img256.Length);

            SBSFE_BITMAP SBSBmp = new SBSFE_BITMAP();
            // bfType holds the BMP signature, and bfSize is the whole struct, 66614 bytes.
            SBSBmp.bfType = BitConverter.GetBytes(0x4D42);
            SBSBmp.bfSize = BitConverter.GetBytes((uint)Marshal.SizeOf(typeof(SBSFE_BITMAP)));
            SBSBmp.bfReserved1 = new byte[2];
            SBSBmp.bfReserved2 = new byte[2];
            // Pixel data starts after the headers and palette: 66614 − 65536 = 1078 = 14 + 40 +
            // 1024.
            SBSBmp.bfOffBits = BitConverter.GetBytes((uint)(Marshal.SizeOf(typeof(SBSFE_BITMAP)) - 256 * 256));
            SBSBmp.bmiColors = new RGBQUAD[256];
            SBSBmp.biSize = BitConverter.GetBytes(40);
            SBSBmp.biWidth = BitConverter.GetBytes(256);
            // A positive height marks the rows as bottom-up in BMP, so the first 256 bytes of the
            // image become the bottom row.
            SBSBmp.biHeight = BitConverter.GetBytes(256);
            SBSBmp.biPlanes = BitConverter.GetBytes((UInt16)1);
            SBSBmp.biBitCount = BitConverter.GetBytes((UInt16)8);
            // Zero compression means uncompressed pixels, and a zero colour count means all 256
            // palette entries are used at 8 bits.
            SBSBmp.biCompression = new byte[4];
            SBSBmp.biSizeImage = BitConverter.GetBytes(256 * 256);
            SBSBmp.biXPelsPerMeter = new byte[4];
            SBSBmp.biYPelsPerMeter = new byte[4];
            SBSBmp.biClrUsed = new byte[4];
            SBSBmp.biClrImportant = new byte[4];

            // Palette that maps pixel value v to RGB (v, v, v).
            for (int i = 0; i < 256; i++)
            {
                SBSBmp.bmiColors[i].rgbBlue = (byte)i;
                SBSBmp.bmiColors[i].rgbGreen = (byte)i;
                SBSBmp.bmiColors[i].rgbRed = (byte)i;
                SBSBmp.bmiColors[i].rgbReserved = 0;
            }
            SBSBmp.img256 = Img256;

            // Serialises headers, palette and pixels into one array. The MemoryStream is left open
            // because a Bitmap built from a stream needs it for the Bitmap's lifetime.
            byte[] data = StructToBytes(SBSBmp, Marshal.SizeOf(typeof(SBSFE_BITMAP)));
            System.IO.MemoryStream ms = new MemoryStream(data);
            return new Bitmap(ms);
        }
        /// <summary>
        /// enroll by compious bitmap image
        /// </summary>
        /// <param name="id"></param>
        /// <param name="bn"></param>
        /// <param name="manager"></param>
        /// <param name="imageByte"></param>
        /// <returns></returns>
        public int ImageEnroll(uint id, byte bn, byte manager, byte[] imageByte)
        {
            // imageByte must hold at least 66614 bytes laid out as SBSFE_BITMAP, or BytesToStruct
            // throws. Only img256, its last 65536 bytes, is used; the header is not checked.
            SBSFE_BITMAP sbs = BytesToStruct<SBSFE_BITMAP>(imageByte, 0, Marshal.SizeOf(typeof(SBSFE_BITMAP)));
            // CheckFingerNum returns 0 when the pair already exists, so an enrolled ID and finger
            // give -3 before any enrollment step.
            if (CheckFingerNum(id, bn) == 0) return -3; // finger exist

            EnrollStart();
            // The one image is fed three times as samples 1, 2 and 3. A negative result from any
            // step ends enrollment and is returned; otherwise EnrollEnd merges and stores the
            // template.
            for (int Nth = 1; Nth < 4; Nth++)
            {
                int ret = SetImage(sbs.img256);
                if (ret < 0) return ret;

                ret = EnrollNth(Nth);
                if (ret < 0) return ret;
            }
            return EnrollEnd(id, bn, manager);
        }
        /// <summary>
        /// Set Image
        /// </summary>
        /// <param name="image256"></param>
        private int SetImage(byte[] image256)
        {
            // Img256 now refers to the caller's array rather than a copy.
            Img256 = image256;
            // Exactly 65536 bytes are copied, so a shorter array throws here.
            Marshal.Copy(Img256, 0, pImage256, 65536);
            // SFM pushes the image into the library in place of a capture, then runs
            // FP_SEN_ISFINGER on it; SMP checks the buffer with FP_FPCHECK256. Only negative
            // results fail.
            if (SensorPrepro)   // SFM Type
            {
                int ret = fp(FunctionCode.FP_SEN_SETIMG, (int)pImage256, 0, 0);
                if (ret < 0) return ret;
                int retFP = fp(FunctionCode.FP_SEN_ISFINGER, 0, 0, 0);
                if (retFP < 0) return retFP;
            }
            else                // SMP Type
            {
                int ret = fp(FunctionCode.FP_FPCHECK256, (int)pImage256, 0, 0);
                if (ret < 0) return ret;
            }
            return 0;
        }
        /// <summary>
        /// enroll start
        /// </summary>
        /// <returns></returns>
        public int EnrollStart()
        {
            // Starts a new enrollment sequence and returns the library result unchanged;
            // ImageEnroll does not check it.
            return fp(FunctionCode.FP_ENROLLSTART, 0, 0, 0);
        }
        /// <summary>
        /// enroll nth
        /// </summary>
        /// <param name="nNth"></param>
        /// <returns></returns>
        public int EnrollNth(int nNth)
        {
            // nNth is the sample number, 1-based in ImageEnroll. SFM extracts a feature from the
            // library's current image into pFeature and adds it. SMP adds the raw image in
            // pImage256, which must already hold the sample. Only 0 lets the sequence continue.
            if (SensorPrepro)   // SFM Type
            {
                int retFP = fp(FunctionCode.FP_SEN_GETFEATURE, (int)pFeature, 0, 0);
                if (retFP < 0) return retFP;

                retFP = fp(FunctionCode.FP_ENROLLNTHFPDATA, (int)pFeature, nNth, 0);
                if (retFP < 0) return retFP;
                if (retFP > 0) return -102;   // 0 : Enroll More 1 : Enroll Complete
            }
            else                // SMP Type
            {
                int retFP = fp(FunctionCode.FP_ENROLLNTH256, (int)pImage256, nNth, 0);
                if (retFP < 0) return retFP;
                if (retFP > 0) return -102;   // 0 : Enroll More 1 : Enroll Complete
            }
            return 0;
        }
        /// <summary>
        /// emptyposition
        /// </summary>
        /// <returns></returns>
        private int EmptyPos()
        {
            // Returns the first slot with Valid 0, or RegMax when every slot is taken; e.g. with
            // slots 0 and 1 valid and slot 2 empty it returns 2.
            int i;
            for (i = 0; i < RegMax; i++)
            {
                if (fpInfos[i].Valid == 0) break;
            }
            return i;
        }
        /// <summary>
        /// enroll end
        /// </summary>
        /// <param name="id"></param>
        /// <param name="fingerNum"></param>
        /// <param name="manager"></param>
        /// <returns></returns>
        public int EnrollEnd(uint id, byte fingerNum, byte manager)
        {
            // The merge runs first and writes the template into pFeature. The duplicate and full
            // checks come after it and return -3 or -4 without storing anything.
            int retFP = fp(FunctionCode.FP_ENROLLMERGE, (int)pFeature, 0, 0); // Merge

            if (retFP < 0)
                return retFP;

            int nPos = GetPos(id, fingerNum);

            if (nPos != RegMax)
                return -3;   // ID Exist

            nPos = EmptyPos();

            if (nPos == RegMax)
                return -4;

            // The record built from pFeature goes to the first empty slot, and Save reloads
            // pMatchData so the new template takes part in later matching.
            byte[] infodata = GetFPINFOData(id, fingerNum, manager);
            Save(nPos, infodata);

            return 0;
        }

        private byte[] GetFPINFOData(uint ID, byte fingerNum, byte manager)
        {
            // Builds one 1404-byte record: bytes 7 to 1403 of pFeature (7 + 1397 = 1404) go into
            // Reserved. ID, Valid = 1, finger number and manager flag come from the arguments, and
            // StructToBytes marshals the result to FEATURE_SIZE bytes.
            FPINFO finfo = new FPINFO();
            byte[] infodata = new byte[FEATURE_SIZE]; // Finger Data
            Marshal.Copy(pFeature, infodata, 0, FEATURE_SIZE);
            finfo.ID = ID;
            finfo.Valid = 1;
            finfo.FingerNum = fingerNum;
            finfo.Manager = manager;
            finfo.Reserved = new byte[1397];
            Array.Copy(infodata, 7, finfo.Reserved, 0, 1397);
            return StructToBytes(finfo, FEATURE_SIZE);
        }

        /// <summary>
        /// identify by finger teamplate
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="fingerNum"></param>
        /// <returns></returns>
        public int Identify(ref uint ID, ref byte fingerNum)
        {
            // Both branches return the matched slot as a 1-based number, so retFP − 1 indexes
            // fpInfos; e.g. retFP 5 means slot 4, and 0 means no match.
            int retFP;
            if (SensorPrepro)   // SFM Type
            {
                retFP = fp(FunctionCode.FP_SEN_GETFEATURE, (int)pFeature, 0, 0);
                if (retFP < 0) return retFP;

                retFP = fp(FunctionCode.FP_IDENTIFYFPDATA, (int)pFeature, (int)pSimilarity, 0);
                if (retFP < 0) return retFP;
                if (retFP == 0) return -103;   // IDENTIFY Failure
            }
            else                // SMP Type
            {
                retFP = fp(FunctionCode.FP_IDENTIFYIMAGE256, (int)pImage256, (int)pFeature, (int)pSimilarity);
                if (retFP < 0) return retFP;
                if (retFP == 0) return -103;   // IDENTIFY Failure
            }
            // After a match the slot is rewritten from pFeature with the same ID, finger and
            // manager, and Save reloads the database.
            ID = fpInfos[retFP - 1].ID;
            fingerNum = fpInfos[retFP - 1].FingerNum;
            byte[] infodata = GetFPINFOData(ID, fingerNum, fpInfos[retFP - 1].Manager);// Finger Data
            Save(retFP - 1, infodata);
            return 0;
        }
        /// <summary>
        /// get enroll count
        /// </summary>
        /// <returns></returns>
        public int GetEnrollCount()
        {
            // Counts entries whose ID is not 0 across every loaded slot, so zeroed slots are
            // skipped; the Valid flag is not read.
            int enrollCount = 0;
            foreach (var item in FpInfo)
            {
                if (item.ID != 0) enrollCount++;
            }
            return enrollCount;
        }
        /// <summary>
        /// verify by id and fi 1:1
        /// </summary>
        /// <param name="nID"></param>
        /// <param name="nFingerNum"></param>
        /// <returns></returns>
        public int Verify(uint nID, byte nFingerNum)
        {
            // The 1:1 match runs only against slot nPos. On success, Save(nPos) copies that slot
            // from pMatchData to the file without rebuilding fpInfos.
            int nPos = GetPos(nID, nFingerNum);
            if (nPos == RegMax) return -3;   // ID Not Found

            int retFP;
            if (SensorPrepro)   // SFM Type
            {
                retFP = fp(FunctionCode.FP_SEN_GETFEATURE, (int)pFeature, 0, 0);
                if (retFP < 0) return retFP;
                retFP = fp(FunctionCode.FP_VERIFYFPDATA, (int)pFeature, nPos, 0);
                if (retFP < 0) return retFP;
                if (retFP == 0) return -104;   // VERIFY Failure
            }
            else                // SMP Type
            {
                retFP = fp(FunctionCode.FP_VERIFYIMAGE256, (int)pImage256, nPos, (int)pFeature);
                if (retFP < 0) return retFP;
                if (retFP == 0) return -104;   // VERIFY Failure
            }
            Save(nPos);
            return 0;
        }
        /// <summary>
        /// verify by id 1:N
        /// </summary>
        /// <param name="nID"></param>
        /// <param name="pnFingerNum"></param>
        /// <returns></returns>
        public int VerifyID(uint nID, ref byte pnFingerNum)
        {
            // Reset first so every failure path leaves the finger number at 0.
            pnFingerNum = 0;
            int retFP;
            if (SensorPrepro)   // SFM Type
            {
                retFP = fp(FunctionCode.FP_SEN_GETFEATURE, (int)pFeature, 0, 0);
                if (retFP < 0) return retFP;

                retFP = fp(FunctionCode.FP_IDENTIFYFPDATA, (int)pFeature, (int)pSimilarity, 0);
                if (retFP < 0) return retFP;
                // Identification searches all slots, and the best match must belong to nID; a
                // match to another ID also gives -104.
                if (retFP == 0 || fpInfos[retFP - 1].ID != nID) return -104;   // VERIFY Failure
            }
            else                // SMP Type
            {
                retFP = fp(FunctionCode.FP_IDENTIFYIMAGE256, (int)pImage256, (int)pFeature, (int)pSimilarity);
                if (retFP < 0) return retFP;
                if (retFP == 0 || fpInfos[retFP - 1].ID != nID) return -104;   // VERIFY Failure
            }
            pnFingerNum = fpInfos[retFP - 1].FingerNum;
            Save(retFP - 1);
            return 0;
        }
        /// <summary>
        /// get Undefined id
        /// </summary>
        /// <returns></returns>
        public uint SearchUnusedID()
        {
            // Returns the smallest ID from 0 upward that no fpInfos entry holds, valid or not;
            // e.g. IDs {0, 1, 3} give 2. Empty slots carry ID 0, so 0 comes back only when no
            // loaded entry has ID 0. If every ID below MaxId is present, MaxId is returned.
            int UndefineID;
            for (UndefineID = 0; UndefineID < MaxId; UndefineID++)
            {
                bool isExist = false;
                foreach (var item in fpInfos)
                {
                    if (item.ID == UndefineID)
                    {
                        isExist = true;
                        break;
                    }
                }
                if (isExist == false) break;
            }
            return (uint)UndefineID;
        }
        /// <summary>
        /// get Undefined finger
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int SearchUnusedFN(uint id)
        {
            // The finger scan runs only once id is found in the list. It returns the lowest number
            // from 0 to 254 not yet paired with id, or -1 when id is absent or all 255 numbers are
            // used.
            foreach (var item in fpInfos)
            {
                if (item.ID == id)
                {
                    for (int i = 0; i < MaxFingerNum; i++)
                    {
                        bool isExist = false;
                        foreach (var item2 in fpInfos)
                        {
                            if (item2.ID == id && item2.FingerNum == i)
                            {
                                isExist = true;
                                break;
                            }
                        }
                        if (isExist == false) return i;
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// exist id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int CheckId(uint id)
        {
            // Returns 0 when any entry, valid or not, has this ID, and -1 otherwise;
            // CheckFingerNum and CheckManager follow the same convention.
            foreach (var item in fpInfos)
            {
                if (item.ID == id) return 0;
            }
            return -1;
        }
        /// <summary>
        /// exist fingers
        /// </summary>
        /// <param name="id"></param>
        /// <param name="fingerNum"></param>
        /// <returns></returns>
        public int CheckFingerNum(uint id, byte fingerNum)
        {
            foreach (var item in fpInfos)
            {
                if (item.ID == id && item.FingerNum == fingerNum) return 0;
            }
            return -1;
        }
        /// <summary>
        /// check man
        /// </summary>
        /// <param name="id"></param>
        /// <param name="fingerNum"></param>
        /// <returns></returns>
        public int CheckManager(uint id, byte fingerNum)
        {
            foreach (var item in fpInfos)
            {
                // Manager must equal exactly 1 to count.
                if (item.ID == id && item.FingerNum == fingerNum && item.Manager == 1)
                    return 0;
            }
            return -1;
        }
        /// <summary>
        /// check guan li yuan
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int CheckManagerID(uint id)
        {
            // Tries each finger number from 0 to 254 through CheckManager, rescanning the list
            // each time, and returns 0 as soon as one of this ID's records has Manager 1.
            for (int i = 0; i < MaxFingerNum; i++)
            {
                if (CheckManager(id, (byte)i) == 0) return 0;
            }
            return -1;
        }

        public bool DeviceConnected()
        {
            uint serialNo, serialNoLength, flags;
            StringBuilder systemNameBuffer = new StringBuilder(256);
            StringBuilder volumeNameBuffer = new StringBuilder(256);
            char pA;
            // Scans drive letters D through Z. A drive counts only if it is removable or CD-ROM,
            // its volume information can be read, and CheckDevice accepts it; the first such drive
            // returns true.
            for (pA = 'D'; pA <= 'Z'; pA++)
            {
                string RootPath = pA.ToString() + ":\\";
                DriveType result = GetDriveType(RootPath);
                if (result == DriveType.Removable || result == DriveType.CDRom)
                {
                    if (GetVolumeInformation(RootPath, volumeNameBuffer, (uint)volumeNameBuffer.Capacity - 1, out serialNo, out serialNoLength, out flags, systemNameBuffer, (uint)systemNameBuffer.Capacity - 1))
                    {
                        // An exception from CheckDevice is not caught here and ends the scan.
                        if (CheckDevice(RootPath) == true)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// DriveType here is System.IO.DriveType, whose values line up with the Win32 drive-type
        /// codes this call returns.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern DriveType GetDriveType([MarshalAs(UnmanagedType.LPStr)] string lpRootPathName);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, ref long freeBytesAvailable, ref long totalBytes, ref long totalFreeBytes);
        /// <summary>
        /// Receives the three sizes that GetDiskFreeSpaceEx returns through ref parameters; only
        /// TotalBytes is compared.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DiskFreeSpace
        {
            public long FreeBytesAvailable;
            public long TotalBytes;
            public long TotalFreeBytes;
        }
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetVolumeInformation(string Volume, StringBuilder VolumeName, uint VolumeNameSize, out uint SerialNumber, out uint SerialNumberLength, out uint flags, StringBuilder fs, uint fs_size);
        /// <summary>
        /// A failed size query throws Win32Exception with the last error. The drive is accepted
        /// only when its total size is exactly 53248 bytes and the first file path from its root
        /// contains DEVICEINFO.txt. A root with no files makes the [0] index throw.
        /// </summary>
        private bool CheckDevice(string deviceName)
        {
            DiskFreeSpace structure = new DiskFreeSpace();
            if (!GetDiskFreeSpaceEx(deviceName, ref structure.FreeBytesAvailable, ref structure.TotalBytes, ref structure.TotalFreeBytes))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Error retrieving free disk space");
            }
            else
            {
                if (structure.TotalBytes == 53248)
                {
                    string deviceLocalInfo = Directory.GetFiles(deviceName)[0].ToString();
                    if (deviceLocalInfo.Contains(@"DEVICEINFO.txt") == true)
                    {
                        return true;
                    }
                }
            }
            return false;
        }


        #endregion
    }
}
