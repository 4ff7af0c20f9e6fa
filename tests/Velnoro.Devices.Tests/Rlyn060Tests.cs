/*
 * Exercises the RLYN060 native wrapper end to end. PressFinger writes a synthetic grey-scale PGM
 * and points the RLYN060_IMAGE environment variable at it. Each test then initializes the library,
 * captures that image and checks every step against RLYN060's error codes. The first test follows
 * one capture into a Bitmap. The second builds three templates, merges them into a register
 * template, and walks enrollment, duplicate detection and removal against a temporary database
 * file. Both tests call Uninitialize in finally, so each Initialize is paired with its own
 * teardown even when an assertion fails.
 */
using System;
using System.IO;
using System.Text;
using Velnoro.Devices.Reader;
using Xunit;

namespace Velnoro.Devices.Tests
{
    // Runs against the native stand-in stubs/RLYN060 (libRLYN060.so, built by test.sh); the finger is a PGM file.
    public class Rlyn060Tests
    {
        /// <summary>
        /// Pixel (x, y) gets x * 3 + y truncated to a byte, so rows and columns differ and a
        /// transposed or shifted image shows; for x = 5, y = 47 that is 62. The PGM header is ASCII
        /// P5, the size and a maximum of 255, followed directly by the raw bytes.
        /// </summary>
        static byte[] PressFinger(string file, int width, int height)
        {
            var pixels = new byte[width * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = (byte)(i % width * 3 + i / width);
            using (var stream = File.Create(file))
            {
                byte[] header = Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
                stream.Write(header, 0, header.Length);
                stream.Write(pixels, 0, pixels.Length);
            }
            // The using block has closed the file before its path is published in RLYN060_IMAGE,
            // where capture calls look for the finger.
            Environment.SetEnvironmentVariable("RLYN060_IMAGE", file);
            return pixels;
        }

        [Fact]
        public void CapturedImageBecomesBitmap()
        {
            string file = Path.GetTempFileName();
            try
            {
                byte[] pixels = PressFinger(file, 64, 48);
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.Initialize());
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.IsFingerPress(out int pressed));
                Assert.Equal(RLYN060.SV_DETECT_FINGER, pressed);
                // The buffer is sized for the full sensor, while the capture reports the smaller
                // 64 x 48 image written into it.
                var image = new byte[RLYN060.IMAGE_WIDTH * RLYN060.IMAGE_HEIGHT];
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.CaptureFingerImage(image, out int width, out int height, out int detect));
                Assert.Equal(new[] { 64, 48, RLYN060.SV_DETECT_FINGER }, new[] { width, height, detect });
                using (var bitmap = RLYN060.ImageBufferToBitmap(image, width, height))
                {
                    Assert.Equal(new[] { 64, 48 }, new[] { bitmap.Width, bitmap.Height });
                    // GetPixel takes (x, y), so this reads row 47, column 5, index 47 * 64 + 5 =
                    // 3013, expected value 62; the red channel carries the grey value.
                    Assert.Equal(pixels[47 * 64 + 5], bitmap.GetPixel(5, 47).R);
                }
            }
            finally
            {
                File.Delete(file);
                RLYN060.Uninitialize();
            }
        }

        [Fact]
        public void EnrollRefusesEnrolledFingerAndDuplicateThenRemoves()
        {
            // Both paths are fresh temp files; the second becomes the template database.
            string file = Path.GetTempFileName(), db = Path.GetTempFileName();
            try
            {
                PressFinger(file, RLYN060.IMAGE_WIDTH, RLYN060.IMAGE_HEIGHT);
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.Initialize());
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.SetDatabasePath(db));
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.AdjustBrightness());
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.AdjustSensor());
                // All three captures read the same PGM, so the three templates come from one
                // finger and can be merged by GetTemplateForRegister.
                var templates = new byte[3][];
                var image = new byte[RLYN060.IMAGE_WIDTH * RLYN060.IMAGE_HEIGHT];
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.CaptureFingerImage(image, out int width, out int height, out int detect));
                    templates[i] = new byte[RLYN060.FPDATA_SIZE];
                    Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.CreateTemplate(image, width, height, templates[i]));
                }
                var register = new byte[RLYN060.FPDATA_SIZE];
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.GetTemplateForRegister(templates[0], templates[1], templates[2], register));
                int id = 7, finger = 2, manager = RLYN060.IS_USER;
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.Enroll(register, ref id, ref finger, ref manager));
                // Enrolling the same register template again under the same id and finger yields
                // ERR_ENROLLED_FINGER instead of a second entry.
                Assert.Equal(RLYN060.ERR_ENROLLED_FINGER, RLYN060.Enroll(register, ref id, ref finger, ref manager));

                var converted = new byte[RLYN060.FPDATA_SIZE];
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.ConvertTemplate(templates[0], converted));
                int otherId = 8, otherFinger = 0, otherManager = RLYN060.IS_MANAGER;
                // A template converted from the first capture matches the stored finger, so
                // enrolling it under id 8 fails with ERR_DUPLICATED, and Enroll overwrites the ref
                // id and finger with those of the match, 7 and 2.
                Assert.Equal(RLYN060.ERR_DUPLICATED, RLYN060.Enroll(converted, ref otherId, ref otherFinger, ref otherManager));
                Assert.Equal(new[] { 7, 2 }, new[] { otherId, otherFinger });

                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.YN060_RemoveTemplate(id, finger));
                Assert.Equal(RLYN060.ERR_NOT_ENROLLED, RLYN060.YN060_RemoveTemplate(id, finger));
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.Enroll(register, ref id, ref finger, ref manager));
                Assert.Equal(RLYN060.ERR_SUCCESS, RLYN060.RemoveAll());
                // RemoveAll leaves the database file at zero bytes.
                Assert.Equal(0, new FileInfo(db).Length);
            }
            finally
            {
                File.Delete(file);
                File.Delete(db);
                RLYN060.Uninitialize();
            }
        }
    }
}
