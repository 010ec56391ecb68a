/*
 * Runs the replay program inside the test process. Each test writes its input files to a fresh
 * temporary folder, then calls Start to build the shared memory segments and parse arguments the
 * way Main would. It then calls Program.TimerCallback directly, one frame per call, and reads the
 * named segments back to check them. Console output is captured so that messages about missing
 * files and metadata can be asserted. All tests share Program's static state, so parallel runs are
 * disabled for the assembly and Start resets the frame counter, buffer flag and pause flag.
 */
using CommandLine;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace files_to_shm
{
    /// <summary>
    /// Replay in the test's own process: under Mono a named segment is visible only there.
    /// </summary>
    public class ReplayTests : IDisposable
    {
        /// <summary>
        /// A random name under the temp path gives each test instance its own folder, which Dispose
        /// deletes together with its files.
        /// </summary>
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Collects everything the program prints during the test, so assertions can search its
        /// text.
        /// </summary>
        StringWriter output = new StringWriter();
        /// <summary>
        /// Taken before the constructor redirects output, so that Dispose can restore the real
        /// console.
        /// </summary>
        TextWriter console = Console.Out;

        public ReplayTests()
        {
            Directory.CreateDirectory(dir);
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// One pass of Main's setup: segments, arguments, base folder and csv; the state the timer
        /// left behind in an earlier test is reset.
        /// </summary>
        static void Start(params string[] args)
        {
            // CreateOrOpen opens a segment of that name if one already exists, and otherwise
            // creates it with the given size.
            for (int i = 0; i < Program.memory_names.Length; i++)
                Program.shared_memories[i] = MemoryMappedFile.CreateOrOpen(Program.memory_names[i], Program.memory_sizes[i]);
            for (int i = 0; i < Program.camera_memory_names.Length; i++)
                Program.shared_camera_frames[i] = MemoryMappedFile.CreateOrOpen(Program.camera_memory_names[i], Program.camera_frame_size);
            for (int i = 0; i < Program.meta_memory_names.Length; i++)
                Program.shared_metadata[i] = MemoryMappedFile.CreateOrOpen(Program.meta_memory_names[i], Program.meta_memory_size);
            // ArgParse is not public, so it is found by reflection and called with the parsed
            // options; if parsing fails, WithParsed never calls it.
            MethodInfo argParse = typeof(Program).GetMethod("ArgParse", BindingFlags.NonPublic | BindingFlags.Static);
            Parser.Default.ParseArguments<Args>(args).WithParsed(opts => argParse.Invoke(null, new object[] { opts }));
            // The expected messages, such as Path.Combine(dir, "c1_4.jpg"), depend on this
            // trailing separator.
            Program.runParams.baseDir = Program.runParams.baseDir + Path.DirectorySeparatorChar;
            // Each test gets a fresh handler, so rows from an earlier test's csv are not carried
            // over.
            Program.metaHandler = new CsvHandler();
            Program.metaHandler.loadcsv(Program.runParams.csv);
            // The first tick of every test expects frame 1 and the first buffer set.
            Program.fn = 1;
            Program.active_buffer_flag = 0;
            Program.isPaused = false;
        }

        /// <summary>
        /// Copies the first count bytes of a named segment; OpenExisting throws if no segment of
        /// that name exists.
        /// </summary>
        static byte[] Read(string name, int count)
        {
            byte[] bytes = new byte[count];
            using (MemoryMappedViewStream view = MemoryMappedFile.OpenExisting(name).CreateViewStream())
                view.Read(bytes, 0, count);
            return bytes;
        }

        static float[] ReadFloats(string name, int count)
        {
            float[] floats = new float[count];
            // Each float takes four bytes, so count floats come from count * 4 bytes, read in the
            // machine's byte order.
            Buffer.BlockCopy(Read(name, count * 4), 0, floats, 0, count * 4);
            return floats;
        }

        [Fact]
        public void CamerasSendEachFrameWithItsOffsetAsBmp()
        {
            // One extension for every camera: cam1's .jpg files are JPEG, cam0's hold BMP data,
            // and both are decoded by content.
            for (int n = 1; n <= 3; n++)
            {
                using (Bitmap image = new Bitmap(n, 2))
                {
                    image.SetPixel(0, 0, Color.FromArgb(255, 10 * n, 0, 0));
                    // Each frame is n pixels wide and 2 high, with red 10 * n at the top-left
                    // pixel, so every frame can be told apart by its size and colour.
                    image.Save(Path.Combine(dir, "c0_" + n + ".jpg"), ImageFormat.Bmp);
                }
                using (Bitmap image = new Bitmap(8 * n, 8))
                {
                    using (Graphics g = Graphics.FromImage(image))
                        g.Clear(Color.White);
                    // cam1 has no file 1, so with offset 1 the ticks read c1_2, then c1_3, then
                    // ask for the missing c1_4.
                    if (n > 1)
                        image.Save(Path.Combine(dir, "c1_" + n + ".jpg"), ImageFormat.Jpeg);
                }
            }
            Start("-b", dir, "-m", "3", "-e", "jpg", "--cam0", "c0_", "--cam1", "c1_", "--off1", "1");

            Program.TimerCallback(null);
            AssertBmp("cameraData_dev0seq1", 1, 2, Color.FromArgb(255, 10, 0, 0));
            // 16 by 8 is the size of c1_2, which shows that the offset moves cam1 one frame ahead.
            AssertBmp("cameraData_dev1seq1", 16, 8, Color.White);
            Program.TimerCallback(null);
            AssertBmp("cameraData_dev0seq2", 2, 2, Color.FromArgb(255, 20, 0, 0));
            AssertBmp("cameraData_dev1seq2", 24, 8, Color.White);
            Program.TimerCallback(null);
            // Sets alternate, so the third frame lands in the first set again and overwrites frame
            // 1.
            AssertBmp("cameraData_dev0seq1", 3, 2, Color.FromArgb(255, 30, 0, 0));
            // The missing c1_4 leaves cam1's segment all zeroes, rather than keeping the image
            // written two ticks earlier.
            Assert.All(Read("cameraData_dev1seq1", Program.camera_frame_size), b => Assert.Equal(0, b));
            Assert.Contains(Path.Combine(dir, "c1_4.jpg") + " does not exist", output.ToString());
        }

        static void AssertBmp(string name, int width, int height, Color first)
        {
            // The segment must start with the BMP signature whatever format the source file had;
            // cam1's JPEG files are also expected to arrive as BMP.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(Read(name, 2)));
            using (MemoryMappedViewStream view = MemoryMappedFile.OpenExisting(name).CreateViewStream())
            using (Bitmap image = new Bitmap(view))
            {
                Assert.Equal(width, image.Width);
                Assert.Equal(height, image.Height);
                Color pixel = image.GetPixel(0, 0);
                // Only red and green are compared, each within 8 of the expected value, which
                // leaves room for JPEG loss in the white cam1 frames.
                Assert.InRange(pixel.R, first.R - 8, first.R + 8);
                Assert.InRange(pixel.G, first.G - 8, first.G + 8);
            }
        }

        [Fact]
        public void LidarSendsEachFrameAndZeroesForAMissingFile()
        {
            string lidar = Path.Combine(dir, "lidar_");
            // Four numbers per point: file 1 holds two points (eight floats) and file 2 holds one.
            File.WriteAllText(lidar + "1.xyz", "1.5 -2 3.25 4\n5 6 7 8\n");
            File.WriteAllText(lidar + "2.xyz", "9 10.5 11 12\n");
            Start("-m", "3", "--cam0", "not defined", "-l", lidar, "-v");

            Program.TimerCallback(null);
            Assert.Equal(new float[] { 1.5f, -2, 3.25f, 4, 5, 6, 7, 8 }, ReadFloats("shm_1", 8));
            Program.TimerCallback(null);
            // Frame 2 has only four floats, so the remaining four read back as zero.
            Assert.Equal(new float[] { 9, 10.5f, 11, 12, 0, 0, 0, 0 }, ReadFloats("shm_2", 8));
            Assert.Contains(lidar + "2.xyz to LiDAR shared memory ID: 1", output.ToString());
            Program.TimerCallback(null);
            // The third tick returns to shm_1, and the missing file clears all max_memory_size
            // bytes, including frame 1's data.
            Assert.All(Read("shm_1", Program.max_memory_size), b => Assert.Equal(0, b));
            Assert.Contains(lidar + "3.xyz does not exist, filling buffer with zeroes!", output.ToString());
        }

        [Fact]
        public void MetadataSendsTheRowOfTheFrameAndKeepsTheBufferWithoutOne()
        {
            string csv = Path.Combine(dir, "meta.csv");
            // The file is semicolon-separated with a header row. Rows exist for frames 1, 2 and 5,
            // so frame 3 has none.
            File.WriteAllText(csv, "frameNr;lat;lon;alt;vel;Ax;Ay;Az;Mx;My;Mz\n" +
                "1;47.5;19.25;120;3.5;0.1;0.2;9.81;100;200;300\n" +
                "2;47.6;19.5;121;4;0.3;0.4;9.8;101;201;301\n" +
                "5;47.7;19.75;122;4.5;0.5;0.6;9.79;102;202;302\n");
            Start("-m", "3", "--cam0", "not defined", "-c", csv);

            Program.TimerCallback(null);
            float[] first = { 1, 47.5f, 19.25f, 120, 3.5f, 0.1f, 0.2f, 9.81f, 100, 200, 300 };
            Assert.Equal(first, ReadFloats("meta_0", 11));
            Program.TimerCallback(null);
            Assert.Equal(new float[] { 2, 47.6f, 19.5f, 121, 4, 0.3f, 0.4f, 9.8f, 101, 201, 301 }, ReadFloats("meta_1", 11));
            Program.TimerCallback(null);
            Assert.Contains("No metadata for frameID: 3", output.ToString());
            // The third tick uses set 0 again; with no row for frame 3, meta_0 still holds frame
            // 1's values.
            Assert.Equal(first, ReadFloats("meta_0", 11));
        }

        [Fact]
        public void FrameLoopAdvancesWrapsPausesAndFlagsTheSetJustWritten()
        {
            Start("-m", "2", "--cam0", "not defined");
            // With -m 2, fn goes from 1 to 2, then wraps to 1, and the paused third tick leaves it
            // at 1.
            int[] fnAfter = { 2, 1, 1 };
            for (int tick = 0; tick < 3; tick++)
            {
                Program.isPaused = tick == 2;
                Program.TimerCallback(null);
                Assert.Equal(fnAfter[tick], Program.fn);
                foreach (string flag in new[] { "camera_flag", "sync_mem", "meta_flag" })
                    Assert.Equal(tick % 2, BitConverter.ToInt32(Read(flag, 4), 0));
            }

            // A tick that comes while another still runs is skipped, so fn and the set move once.
            using (Bitmap image = new Bitmap(1920, 1200))
                image.Save(Path.Combine(dir, "c0_1.jpg"), ImageFormat.Jpeg);
            Start("-b", dir, "-m", "3", "-e", "jpg", "--cam0", "c0_");
            // The barrier releases both threads together so that the two calls overlap.
            Barrier barrier = new Barrier(2);
            Thread other = new Thread(() => { barrier.SignalAndWait(); Program.TimerCallback(null); });
            other.Start();
            barrier.SignalAndWait();
            Program.TimerCallback(null);
            other.Join();
            // fn and active_buffer_flag each moved exactly one step from the values Start set, so
            // only one of the two calls ran a frame.
            Assert.Equal(2, Program.fn);
            Assert.Equal(1, Program.active_buffer_flag);
        }
    }
}
