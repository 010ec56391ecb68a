/*
 * Replays recorded sensor data into named shared memory at a fixed rate. Main validates the
 * options into runParams, opens the memory-mapped buffers, loads the CSV and starts a
 * System.Threading.Timer, then waits for a key to reset, pause or exit. Each tick reads frame fn's
 * camera images, LiDAR points and metadata row from disk and writes them into one of two buffer
 * sets chosen by active_buffer_flag. It then writes that flag into three 4-byte sync mappings and
 * flips it. fn, the flag and isPaused are static fields shared by Main's thread and the timer
 * threads, and tickLock keeps ticks from overlapping.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using System.Globalization;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Security;
using System.Collections.Concurrent;

namespace files_to_shm
{
    class Program
    {

        //Lidar sending variables

        public static int requiredPointNumber = 14976;
        /// <summary>
        /// Holds four floats per point, one for each value on a line of the .xyz file: 14976 × 4 =
        /// 59904 floats, reused by every LiDAR tick.
        /// </summary>
        public static float[] singleFrameArray = new float[requiredPointNumber * 4];
        /// <summary>
        /// Byte size of one LiDAR buffer: 59904 floats × 4 bytes = 239616 bytes, which is also the
        /// length copied out of singleFrameArray.
        /// </summary>
        public static int max_memory_size = singleFrameArray.Length * 4;
        public static string sync_memory_name = "sync_mem";
        /// <summary>
        /// After each tick this holds the index (0 or 1) of the LiDAR buffer that tick just wrote.
        /// </summary>
        public static MemoryMappedFile sync_shared_memory = MemoryMappedFile.CreateOrOpen(sync_memory_name, 4); // 4bytes for a single basic datatype
        public static string[] memory_names = { "shm_1", "shm_2" };
        public static int[] memory_sizes = { max_memory_size, max_memory_size };
        public static MemoryMappedFile[] shared_memories = new MemoryMappedFile[memory_names.Length];


        // Camera sending variables

        public static string camera_sync_name = "camera_flag";
        public static MemoryMappedFile syncCamera_memory = MemoryMappedFile.CreateOrOpen(camera_sync_name, 4); // 4bytes for a single basic datatype
        /// <summary>
        /// The first six entries are the dev0 to dev5 buffers used when active_buffer_flag is 0.
        /// The second six, at id + 6, are used when the flag is 1.
        /// </summary>
        public static string[] camera_memory_names = { "cameraData_dev0seq1", "cameraData_dev1seq1", "cameraData_dev2seq1", "cameraData_dev3seq1", "cameraData_dev4seq1", "cameraData_dev5seq1",
        "cameraData_dev0seq2", "cameraData_dev1seq2", "cameraData_dev2seq2", "cameraData_dev3seq2", "cameraData_dev4seq2", "cameraData_dev5seq2"};
        public static int camera_frame_size = 6914048;
        /// <summary>
        /// fillCameras replaces this with each decoded image's BMP bytes, so its length follows the
        /// last image rather than camera_frame_size.
        /// </summary>
        public static byte[] newFrame = new byte[camera_frame_size];
        public static MemoryMappedFile[] shared_camera_frames = new MemoryMappedFile[camera_memory_names.Length];


        // metadata sending variables
        public static string meta_sync_name = "meta_flag";
        public static MemoryMappedFile syncMetaMemory = MemoryMappedFile.CreateOrOpen(meta_sync_name, 4);
        public static string[] meta_memory_names = { "meta_0", "meta_1" };
        /// <summary>
        /// Eleven 4-byte values, one for each metaLine field, as packed by fillMetaData.
        /// </summary>
        public static int meta_memory_size = 11 * 4;
        public static MemoryMappedFile[] shared_metadata = new MemoryMappedFile[meta_memory_names.Length];



        public static options runParams = new options();





        /// <summary>
        /// Selects which buffer set a tick fills: 0 means shm_1, meta_0 and the seq1 cameras; 1
        /// means shm_2, meta_1 and the seq2 cameras.
        /// </summary>
        public static int active_buffer_flag = 0;

        public static byte[] zeroFrame = new byte[camera_frame_size];
        /// <summary>
        /// Frame number for the next tick. TimerCallback keeps it between 1 and maxImages, and
        /// Main's R key sets it back to 1.
        /// </summary>
        public static int fn = 1; // OFFSET is added to fn
        public static string specifier = "G";
        /// <summary>
        /// A fixed culture so the CSV and .xyz numbers parse with '.' as the decimal separator,
        /// whatever the machine's locale.
        /// </summary>
        public static CultureInfo culture = CultureInfo.CreateSpecificCulture("en-US");
        /// <summary>
        /// Toggled by P in Main on the console thread, and read by each tick on a thread-pool
        /// thread.
        /// </summary>
        public static bool isPaused = false;
        /// <summary>
        /// Held for a whole tick, so ticks never overlap and Main's reset waits for a running one.
        /// </summary>
        public static object tickLock = new object();

        /// <summary>
        /// Replaced in Main after the options are parsed. This first instance is built while
        /// maxImages is still 0, so its array has only one row.
        /// </summary>
        public static CsvHandler metaHandler = new CsvHandler();






        /// <summary>
        /// A plain copy of the parsed Args fields; cam1 to cam5, lidar and csv keep "not defined"
        /// when a device is not used.
        /// </summary>
        public struct options
        {
            public string baseDir;
            public string csv;
            public string ext;

            public int maxImages;
            public string cam0;
            public string cam1;
            public string cam2;
            public string cam3;
            public string cam4;
            public string cam5;
            public string lidar;
            public bool verbose;
            public int delay;
            public int off0;
            public int off1;
            public int off2;
            public int off3;
            public int off4;
            public int off5;

        }


        /// <summary>
        /// Thrown by ArgParse after it prints the validation messages, and caught by ArgParse's own
        /// ArgumentException handler, which exits with code 1.
        /// </summary>
        private static Exception InvalidOptionsException { get; set; } = new ArgumentException("One or more options are invalid.");

        /// <summary>
        /// Each pass of the loop opens the mappings, parses args again, reloads the CSV and starts
        /// a fresh timer, then blocks on a single key press.
        /// </summary>
        static void Main(string[] args)
        {
            

            ConsoleKeyInfo cki; //used for P,R and ENTER keypresses
            do
            {

                for (int i = 0; i < memory_names.Length; i++)
                {
                    // CreateOrOpen attaches to an existing mapping of that name if there is one,
                    // so a reader or an earlier pass may already have created it.
                    shared_memories[i] = MemoryMappedFile.CreateOrOpen(memory_names[i], memory_sizes[i]);
                }

                for (int i = 0; i < camera_memory_names.Length; i++)
                {
                    shared_camera_frames[i] = MemoryMappedFile.CreateOrOpen(camera_memory_names[i], camera_frame_size);
                }
                for (int i = 0; i < meta_memory_names.Length; i++)
                {
                    shared_metadata[i] = MemoryMappedFile.CreateOrOpen(meta_memory_names[i], meta_memory_size);
                }



               

                // On success ArgParse fills runParams; on any parse or validation error the
                // process exits. The steps below therefore always see parsed options.
                Parser.Default.ParseArguments<Args>(args)
                        .WithParsed(ArgParse)
                        .WithNotParsed(HandleParseError);
            



                // ArgParse resets baseDir on every pass, so the separator is added once per pass.
                // fillCameras then joins baseDir directly to the camera prefix.
                runParams.baseDir = runParams.baseDir + Path.DirectorySeparatorChar;


                // Built after parsing because CsvHandler sizes its row array from
                // runParams.maxImages.
                metaHandler = new CsvHandler();
                metaHandler.loadcsv(runParams.csv);


                // A due time of 0 runs the first tick at once; later ticks come every delay ms on
                // thread-pool threads.
                Timer timer = new Timer(TimerCallback, null, 0, runParams.delay);

                Console.WriteLine("press R to reset!");
                Console.WriteLine("press P to pause");
                Console.WriteLine("PRESS ENTER TO EXIT!");

                Console.WriteLine("reading files to memory...");


                // Blocks until a key is pressed. Any key ends this pass, and keys other than R, P
                // and Enter just restart the setup.
                cki = Console.ReadKey();
                // The setup repeats with a new timer, so this one stops; one timer drives replay.
                timer.Dispose();
                if (cki.Key == ConsoleKey.R)
                {
                    // The next tick sends frame 1; a tick still running finishes first, so it
                    // cannot advance fn past the reset.
                    lock (tickLock)
                    {
                        fn = 1;
                    }
                }
                // Pausing only stops fn from advancing; ticks keep rewriting the same frame and
                // flipping buffers.
                if (cki.Key == ConsoleKey.P)
                {
                    if (isPaused == true)
                    {
                        isPaused = false;
                        Console.WriteLine("Resume");
                    }
                    else
                    {
                        isPaused = true;
                        Console.WriteLine("Pause");
                    }

                }
            }
            while (cki.Key != ConsoleKey.Enter);

        }

        /// <summary>
        /// One replay step: fills each configured device's buffer for frame fn, advances fn, then
        /// publishes the buffer index through the sync mappings.
        /// </summary>
        public static void TimerCallback(Object o)
        {
            // A tick that comes while the previous one still runs is skipped.
            if (!Monitor.TryEnter(tickLock))
            {
                return;
            }
            GCLatencyMode oldMode = GCSettings.LatencyMode;

            RuntimeHelpers.PrepareConstrainedRegions();

            try
            {
                // LowLatency is set only for the length of the tick. The saved mode goes back in
                // finally, even if a read or parse throws.
                GCSettings.LatencyMode = GCLatencyMode.LowLatency;


                // intput filename structure should be  anythingHere{camNumber}{frameNumber}.{extension}

                if (runParams.cam0 != "not defined")
                {
                    // A device whose option kept the default "not defined" is skipped. Cameras 0
                    // to 5 are filled first, then LiDAR, then metadata, all into the buffer set of
                    // the current flag.
                    fillCameras(0);
                }
                if (runParams.cam1 != "not defined")
                {
                    fillCameras(1);
                }
                if (runParams.cam2 != "not defined")
                {
                    fillCameras(2);
                }
                if (runParams.cam3 != "not defined")
                {
                    fillCameras(3);
                }
                if (runParams.cam4 != "not defined")
                {
                    fillCameras(4);
                }
                if (runParams.cam5 != "not defined")
                {
                    fillCameras(5);


                }


                if (runParams.lidar != "not defined")
                {
                    fillLidar();

                }

                if (runParams.csv != "not defined")
                {
                    fillMetaData();

                }



                // fn moves only after the buffers are written, so this tick sent the old value.
                // For example, with maxImages 3 the ticks send frames 1, 2 and 3, and the wrap
                // below then makes the next one 1.
                if (isPaused == false)
                {
                    fn++;
                }
                if (fn > runParams.maxImages)
                {
                    Console.WriteLine("Ran out of frames provided, starting from the beginning");
                    fn = 1;
                }

                //SIGNALLING
                MemoryMappedViewStream view = syncCamera_memory.CreateViewStream();
                // The flag is written to the camera, LiDAR and metadata sync mappings only after
                // all three kinds of buffer are filled. Each mapping therefore holds the index of
                // the set just completed, in native byte order.
                byte[] message_flag_sync = BitConverter.GetBytes(active_buffer_flag);
                view.Write(message_flag_sync, 0, message_flag_sync.Length);
                view.Close();


                view = sync_shared_memory.CreateViewStream();
                message_flag_sync = BitConverter.GetBytes(active_buffer_flag);
                view.Write(message_flag_sync, 0, message_flag_sync.Length);
                view.Close();


                view = syncMetaMemory.CreateViewStream();
                message_flag_sync = BitConverter.GetBytes(active_buffer_flag);
                view.Write(message_flag_sync, 0, message_flag_sync.Length);
                view.Close();


                // Flipping between 0 and 1 makes the next tick fill the other set and leave the
                // one just published untouched.
                active_buffer_flag++;
                if (active_buffer_flag > 1)
                {
                    active_buffer_flag = 0;
                }


            }
            finally
            {
                // ALWAYS set the latency mode back
                GCSettings.LatencyMode = oldMode;
                Monitor.Exit(tickLock);
            }

            // Forced collection after each tick to free the byte arrays allocated for it.
            GC.Collect();




        }


        // This could be done with a more complex coneversion
        private static void fillCameras(int id)
        {
            string fileName = "";
            MemoryMappedViewStream viewCam;
            int frameNumber = 0;
            switch (id)
            {
                case 0:
                    // With off0 = 10 and fn = 1, frameNumber is 11 and the file is baseDir + cam0
                    // + "11." + ext.
                    frameNumber = fn + runParams.off0;
                    fileName = runParams.baseDir + runParams.cam0 + frameNumber.ToString() + "." + runParams.ext;
                    break;
                case 1:
                    frameNumber = fn + runParams.off1;

                    fileName = runParams.baseDir + runParams.cam1 + frameNumber.ToString() + "." + runParams.ext;
                    break;
                case 2:
                    frameNumber = fn + runParams.off2;
                    fileName = runParams.baseDir + runParams.cam2 + frameNumber.ToString() + "." + runParams.ext;
                    break;
                case 3:
                    frameNumber = fn + runParams.off3;
                    fileName = runParams.baseDir + runParams.cam3 + frameNumber.ToString() + "." + runParams.ext;
                    break;
                case 4:
                    frameNumber = fn + runParams.off4;
                    fileName = runParams.baseDir + runParams.cam4 + frameNumber.ToString() + "." + runParams.ext;
                    break;
                case 5:
                    frameNumber = fn + runParams.off5;
                    fileName = runParams.baseDir + runParams.cam5 + frameNumber.ToString() + "." + runParams.ext;
                    break;
               
                default:
                    break;
            }

            // Flag 0 writes to the seq1 buffer at index id, and flag 1 to the seq2 buffer at id +
            // 6; for example, camera 2 uses index 2 or index 8.
            if (active_buffer_flag == 0)
            {
                viewCam = shared_camera_frames[id].CreateViewStream();
                if (runParams.verbose == true)
                {
                    Console.WriteLine(fileName + " to shared mem id: " + id.ToString());
                }
            }
            else
            {
                viewCam = shared_camera_frames[id+6].CreateViewStream();
                if (runParams.verbose == true)
                {
                    Console.WriteLine(fileName + " to shared mem id: " + (id + 6).ToString());
                }
            }


            if (File.Exists(fileName))
            {
                //file and convert to bytearr
                Image frame = Image.FromFile(fileName);
                MemoryStream converter = new MemoryStream();
                // Any format Image.FromFile can decode is re-encoded as BMP, so a found image is
                // sent as BMP file bytes, header included, whatever ext says.
                frame.Save(converter, ImageFormat.Bmp);
                frame.Dispose();
                newFrame = converter.ToArray();

                // Writes only the BMP's own length, which must fit within camera_frame_size. Bytes
                // past it keep whatever earlier writes left there.
                viewCam.Write(newFrame, 0, newFrame.Length);
                viewCam.Close();
            }
            else
            {
                // A missing file sends a full-size all-zero frame instead, so the buffer is still
                // written on every tick.
                viewCam.Write(zeroFrame, 0, zeroFrame.Length);
                viewCam.Close();
                Console.WriteLine(fileName + " does not exist");

            }


        }


        /// <summary>
        /// Fill up the LiDAR shared memory 
        /// </summary>
        private static void fillLidar()
        {
            //Read a single frame of LiDAR to a global variable, that can be modified.

            string lidarfileName = runParams.lidar + fn.ToString() + ".xyz";

            MemoryMappedViewStream viewStream;
            byte[] byteArray;
            // The LiDAR file takes no offset: its name is lidar + fn + ".xyz", so base with fn = 7
            // gives base7.xyz.
            if (File.Exists(lidarfileName))
            {
                {
                    StreamReader sr = File.OpenText(lidarfileName);
                    int arrPos = 0;
                    // Each line must hold at least four space-separated numbers; a file with fewer
                    // than 14976 points leaves the rest of singleFrameArray zero, as a missing file
                    // does.
                    Array.Clear(singleFrameArray, 0, singleFrameArray.Length);
                    while (sr.EndOfStream == false)
                    {
                        String line = sr.ReadLine();// Read the line
                        // Split on single spaces, so values must be separated by exactly one
                        // space. The first four tokens are stored in order in the next four slots.
                        String[] arr = line.Split(' ');
                        singleFrameArray[arrPos] = float.Parse(arr[0], culture);
                        arrPos++;
                        singleFrameArray[arrPos] = float.Parse(arr[1], culture);
                        arrPos++;
                        singleFrameArray[arrPos] = float.Parse(arr[2], culture);
                        arrPos++;
                        singleFrameArray[arrPos] = float.Parse(arr[3], culture);
                        arrPos++;
                    }
                    sr.Close();
                    if (runParams.verbose == true) { 
                    Console.WriteLine(lidarfileName + " to LiDAR shared memory ID: " + active_buffer_flag.ToString());
                }
                }
            }
            else
            {
                for (int pos = 0; pos < singleFrameArray.Length; pos++)
                {
                    singleFrameArray[pos] = 0;
                }
                Console.WriteLine(lidarfileName + " does not exist, filling buffer with zeroes!");
            }

            // The LiDAR buffer is chosen directly by the flag: shm_1 for 0, shm_2 for 1.
            viewStream = shared_memories[active_buffer_flag].CreateViewStream();


            byteArray = new byte[max_memory_size];

            // Copies the whole float array as raw bytes (239616 bytes), in native float layout.
            Buffer.BlockCopy(singleFrameArray, 0, byteArray, 0, byteArray.Length);

            viewStream.Write(byteArray, 0, byteArray.Length);
            viewStream.Close();
        }

        /// <summary>
        /// Fill up the Sneosr data shared memory
        /// </summary>
        private static void fillMetaData()
        {

            //Write
            //frameNr;lat[deg]; lon[deg]; alt[m]; velocity[m / s]; Ax[m / s ^ 2]; Ay[m / s ^ 2]; Az[m / s ^ 2]; Mx[mgauss]; My[mgauss]; Mz[mgauss]\n"
            metaLine frameMeta = metaHandler.getMetaData(fn);

            // A row the CSV never filled keeps the default frameID of 0, which marks it as
            // missing. Nothing is written in that case, so the metadata buffer keeps its earlier
            // contents.
            if (frameMeta.frameID == 0 && fn != 0)
            {
                Console.WriteLine("No metadata for frameID: " + fn.ToString());
            }
            else
            {

                // The int frameID and ten floats make the compiler infer a float[], so frameID
                // goes out as a float. The 11 × 4 bytes fill meta_memory_size exactly.
                var bigMemChunk = new[] {
                frameMeta.frameID,
                frameMeta.lat,
                frameMeta.lon,
                frameMeta.alt,
                frameMeta.vel,
                frameMeta.Ax,
                frameMeta.Ay,
                frameMeta.Az,
                frameMeta.Mx,
                frameMeta.My,
                frameMeta.Mz }; // List of your data objects that we want ot write to shmem on this iteration

                MemoryMappedViewStream metaViewStream;
                metaViewStream = shared_metadata[active_buffer_flag].CreateViewStream();
                byte[] metaByteArray;
                metaByteArray = new byte[meta_memory_size];

                Buffer.BlockCopy(bigMemChunk, 0, metaByteArray, 0, metaByteArray.Length);
                metaViewStream.Write(metaByteArray, 0, metaByteArray.Length);
                metaViewStream.Close();
            }




        }



        /// <summary>
        /// Validates the DataAnnotations rules on Args, prints the chosen values and copies them
        /// into runParams. Any failure prints the reason and exits with code 1.
        /// </summary>
        private static void ArgParse(Args opts)
        {

            try
            {
                // Collects every failing Range and RegularExpression check, not just the first,
                // because validateAllProperties is true.
                var results = new List<ValidationResult>();
                var context = new ValidationContext(
                        opts,
                        serviceProvider: null,
                        items: null);

                // Throws ArgumentNullException
                var isValid = Validator.TryValidateObject(opts, context, results,
                    validateAllProperties: true);

                if (!isValid)
                {
                    foreach (var validationResult in results)
                    {
                        Console.WriteLine(validationResult.ErrorMessage);
                    }

                    throw InvalidOptionsException;
                }

                Console.WriteLine("BaseDir: " + opts.BaseDir);
                Console.WriteLine("Input format" + opts.ext);
                Console.WriteLine("MaxImages: " + opts.MaxImages);
                Console.Write("Cam0: " + opts.Cam0);
                Console.WriteLine(", frame offset: " + opts.off0);
                Console.Write("Cam1: " + opts.Cam1);
                Console.WriteLine(", frame offset: " + opts.off1);
                Console.Write("Cam2: " + opts.Cam2);
                Console.WriteLine(", frame offset: " + opts.off2);
                Console.Write("Cam3: " + opts.Cam3);
                Console.WriteLine(", frame offset: " + opts.off3);
                Console.Write("Cam4: " + opts.Cam4);
                Console.WriteLine(", frame offset: " + opts.off4);
                Console.Write("Cam5: " + opts.Cam5);
                Console.WriteLine(", frame offset: " + opts.off5);
                Console.WriteLine("verbose: " + opts.Verbose);
                Console.WriteLine("Delay: " + opts.Delay);
                Console.WriteLine("LiDAR base: " + opts.lidar);
                Console.WriteLine("CSV metadata: " + opts.csv);



                runParams.baseDir = opts.BaseDir;
                runParams.maxImages = opts.MaxImages;
                runParams.cam0 = opts.Cam0;
                runParams.cam1 = opts.Cam1;
                runParams.cam2 = opts.Cam2;
                runParams.cam3 = opts.Cam3;
                runParams.cam4 = opts.Cam4;
                runParams.cam5 = opts.Cam5;

                runParams.verbose = opts.Verbose;
                runParams.delay = opts.Delay;
                runParams.lidar = opts.lidar;
                runParams.off0 = opts.off0;
                runParams.off1 = opts.off1;
                runParams.off2 = opts.off2;
                runParams.off3 = opts.off3;
                runParams.off4 = opts.off4;
                runParams.off5 = opts.off5;
                runParams.csv = opts.csv;
                runParams.ext = opts.ext;

            }
            catch (ArgumentException ae)
            {
                Console.WriteLine("[ArgumentException] Invalid arguments!");
                Console.WriteLine(ae.Message);
                Environment.Exit(1);
            }
            catch (Exception e)
            {
                Console.WriteLine("[Exception] Invalid arguments?");
                Console.WriteLine(e.Message);
                Environment.Exit(1);
            }
        }








        /// <summary>
        /// Prints the error tags and ends the run with code 1, as ArgParse does on invalid values.
        /// </summary>
        private static void HandleParseError(IEnumerable<Error> errs)
        {
            foreach (Error error in errs)
                System.Console.WriteLine(error.Tag);
            Environment.Exit(1);
        }
    }
}
