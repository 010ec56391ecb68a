using CommandLine;
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace files_to_shm
{
    /// <summary>
    /// Replay in the test's own process: under Mono a named segment is visible only there.
    /// </summary>
    public class ReplayTests : IDisposable
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        StringWriter output = new StringWriter();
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
            for (int i = 0; i < Program.memory_names.Length; i++)
                Program.shared_memories[i] = MemoryMappedFile.CreateOrOpen(Program.memory_names[i], Program.memory_sizes[i]);
            for (int i = 0; i < Program.camera_memory_names.Length; i++)
                Program.shared_camera_frames[i] = MemoryMappedFile.CreateOrOpen(Program.camera_memory_names[i], Program.camera_frame_size);
            for (int i = 0; i < Program.meta_memory_names.Length; i++)
                Program.shared_metadata[i] = MemoryMappedFile.CreateOrOpen(Program.meta_memory_names[i], Program.meta_sync_size);
            MethodInfo argParse = typeof(Program).GetMethod("ArgParse", BindingFlags.NonPublic | BindingFlags.Static);
            Parser.Default.ParseArguments<Args>(args).WithParsed(opts => argParse.Invoke(null, new object[] { opts }));
            Program.runParams.baseDir = Program.runParams.baseDir + '\\';
            Program.metaHandler = new CsvHandler();
            Program.metaHandler.loadcsv(Program.runParams.csv);
            Program.fn = 1;
            Program.active_buffer_flag = 0;
            Program.isPaused = false;
        }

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
            Buffer.BlockCopy(Read(name, count * 4), 0, floats, 0, count * 4);
            return floats;
        }

        [Fact]
        public void LidarSendsEachFrameAndZeroesForAMissingFile()
        {
            string lidar = Path.Combine(dir, "lidar_");
            File.WriteAllText(lidar + "1.xyz", "1.5 -2 3.25 4\n5 6 7 8\n");
            File.WriteAllText(lidar + "2.xyz", "9 10.5 11 12\n");
            Start("-m", "3", "--cam0", "not defined", "-l", lidar, "-v");

            Program.TimerCallback(null);
            Assert.Equal(new float[] { 1.5f, -2, 3.25f, 4, 5, 6, 7, 8 }, ReadFloats("shm_1", 8));
            Program.TimerCallback(null);
            Assert.Equal(new float[] { 9, 10.5f, 11, 12 }, ReadFloats("shm_2", 4));
            Assert.Contains(lidar + "2.xyz to LiDAR shared memory ID: 1", output.ToString());
            Program.TimerCallback(null);
            Assert.All(Read("shm_1", Program.max_memory_size), b => Assert.Equal(0, b));
            Assert.Contains(lidar + "3.xyz does not exist, filling buffer with zeroes!", output.ToString());
        }

        [Fact]
        public void MetadataSendsTheRowOfTheFrameAndKeepsTheBufferWithoutOne()
        {
            string csv = Path.Combine(dir, "meta.csv");
            File.WriteAllText(csv, "frameNr;lat;lon;alt;vel;Ax;Ay;Az;Mx;My;Mz\n" +
                "1;47.5;19.25;120;3.5;0.1;0.2;9.81;100;200;300\n" +
                "2;47.6;19.5;121;4;0.3;0.4;9.8;101;201;301\n");
            Start("-m", "3", "--cam0", "not defined", "-c", csv);

            Program.TimerCallback(null);
            float[] first = { 1, 47.5f, 19.25f, 120, 3.5f, 0.1f, 0.2f, 9.81f, 100, 200, 300 };
            Assert.Equal(first, ReadFloats("meta_0", 11));
            Program.TimerCallback(null);
            Assert.Equal(new float[] { 2, 47.6f, 19.5f, 121, 4, 0.3f, 0.4f, 9.8f, 101, 201, 301 }, ReadFloats("meta_1", 11));
            Program.TimerCallback(null);
            Assert.Contains("No metadata for frameID: 3", output.ToString());
            Assert.Equal(first, ReadFloats("meta_0", 11));
        }

        [Fact]
        public void FrameLoopAdvancesWrapsPausesAndFlagsTheSetJustWritten()
        {
            Start("-m", "2", "--cam0", "not defined");
            int[] fnAfter = { 2, 1, 1 };
            for (int tick = 0; tick < 3; tick++)
            {
                Program.isPaused = tick == 2;
                Program.TimerCallback(null);
                Assert.Equal(fnAfter[tick], Program.fn);
                foreach (string flag in new[] { "camera_flag", "sync_mem", "meta_flag" })
                    Assert.Equal(tick % 2, BitConverter.ToInt32(Read(flag, 4), 0));
            }
        }
    }
}
