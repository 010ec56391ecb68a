/*
 * Declares the command-line options. CommandLineParser reads them into an Args object, and
 * ArgParse then checks it against the DataAnnotations rules and copies it into Program.runParams.
 * Each camera has a file-name prefix and a frame offset, and a tick reads baseDir + prefix + (fn +
 * offset) + "." + ext. The string options cam1 to cam5, lidar and csv default to "not defined",
 * and TimerCallback treats that value as a device that is not used.
 */
using System;
using CommandLine;
using System.ComponentModel.DataAnnotations;

namespace files_to_shm
{
    /// <summary>
    /// Serves only as the parsing target. Once ArgParse has copied its values into runParams, the
    /// rest of the program reads runParams instead.
    /// </summary>
    class Args
    {
        /// <summary>
        /// Printable ASCII only (0x20 to 0x7E); Main appends the platform's directory separator
        /// later, so give the folder without a trailing separator.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "BaseDir must only contain ASCII characters.")]
        [Option('b', "basedir", Required = false, Default = "",
        HelpText = "Folder where the images are located.")]
        public string BaseDir { get; set; }


        /// <summary>
        /// Frames run from 1 to MaxImages and then wrap back to 1. MaxImages also sizes the CSV
        /// table at MaxImages + 1 rows, so frame numbers index it directly.
        /// </summary>
        [Range(1, Int32.MaxValue,
            ErrorMessage = "MaxImages must be greater than or equal to 1.")]
        [Option('m', "max", Required = true,
        HelpText = "Maximum number of images.")]
        public int MaxImages { get; set; }


    
        /// <summary>
        /// Becomes the period of the replay timer. A tick that takes longer than this makes the
        /// next tick skip rather than queue.
        /// </summary>
        [Range(1, Int32.MaxValue,
            ErrorMessage = "Delay must be greater than or equal to 1.")]
        [Option('d', "delay", Required = false, Default = 250,
        HelpText = "Delay between images, in ms.")]
        public int Delay { get; set; }



        //Cam0

        [Range(0, Int32.MaxValue,
            ErrorMessage = "Offset must be a positive number")]
        [Option("off0", Required = false, Default = 0,
        HelpText = "Frame offset for dev0. This number wiill be added to the frame index at every transaction.")]
        public int off0 { get; set; }

        /// <summary>
        /// Cam0 is the only required prefix. With off0 = 5 and fn = 1, the tick reads baseDir +
        /// Cam0 + "6." + ext.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "Cam0 must only contain ASCII characters.")]
        [Option("cam0", Required = true,
            HelpText = "The prefix of Cam0.")]
        public string Cam0 { get; set; }



        // Cam1
        [Range(0, Int32.MaxValue,
            ErrorMessage = "Offset must be a positive number")]
        [Option("off1", Required = false, Default = 0,
        HelpText = "Frame offset for dev1. This number wiill be added to the frame index at every transaction.")]
        public int off1 { get; set; }

        /// <summary>
        /// Leaving the default "not defined" makes every tick skip camera 1 and its shared buffers,
        /// and off1 then has no effect.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "Cam1 must only contain ASCII characters.")]
        [Option("cam1", Required = false, Default = "not defined",
            HelpText = "The prefix of Cam1.")]
        public string Cam1 { get; set; }





        // Cam2
        [Range(0, Int32.MaxValue,
            ErrorMessage = "Offset must be a positive number")]
        [Option("off2", Required = false, Default = 0,
        HelpText = "Frame offset for dev2. This number wiill be added to the frame index at every transaction.")]
        public int off2 { get; set; }

        /// <summary>
        /// Same rule as Cam1: camera 2 is sent only when a prefix is given, into buffer 2 or buffer
        /// 8 depending on the flag.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "Cam2 must only contain ASCII characters.")]
        [Option("cam2", Required = false, Default = "not defined",
            HelpText = "The prefix of Cam2.")]
        public string Cam2 { get; set; }




        //Cam3
        [Range(0, Int32.MaxValue,
            ErrorMessage = "Offset must be a positive number")]
        [Option("off3", Required = false, Default = 0,
        HelpText = "Frame offset for dev3. This number wiill be added to the frame index at every transaction.")]
        public int off3 { get; set; }

        /// <summary>
        /// Camera 3 goes into buffer 3 or buffer 9, chosen by the active buffer flag.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "Cam3 must only contain ASCII characters.")]
        [Option("cam3", Required = false, Default = "not defined",
            HelpText = "The prefix of Cam3.")]
        public string Cam3 { get; set; }




        //Cam4
        [Range(0, Int32.MaxValue,
            ErrorMessage = "Offset must be a positive number")]
        [Option("off4", Required = false, Default = 0,
        HelpText = "Frame offset for dev4. This number wiill be added to the frame index at every transaction.")]
        public int off4 { get; set; }

        /// <summary>
        /// Camera 4 goes into buffer 4 or buffer 10; its prefix and offset work as for Cam0.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "Cam4 must only contain ASCII characters.")]
        [Option("cam4", Required = false, Default = "not defined",
            HelpText = "The prefix of Cam4.")]
        public string Cam4 { get; set; }



        //Cam5
        [Range(0, Int32.MaxValue,
            ErrorMessage = "Offset must be a positive number")]
        [Option("off5", Required = false, Default = 0,
        HelpText = "Frame offset for dev5. This number wiill be added to the frame index at every transaction.")]
        public int off5 { get; set; }

        /// <summary>
        /// Camera 5 goes into buffer 5 or buffer 11. The options after it work differently: lidar
        /// files take fn with no offset, ext only builds file names because every image is
        /// re-encoded as BMP, and csv rows are matched by frame number.
        /// </summary>
        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "Cam5 must only contain ASCII characters.")]
        [Option("cam5", Required = false, Default = "not defined",
            HelpText = "The prefix of Cam5.")]
        public string Cam5 { get; set; }



        // LiDAR

        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "LiDAR basepath and name must only contain ASCII characters.")]
        [Option('l', "lidar", Required = false, Default = "not defined",
            HelpText = "The full path AND basename(!!) for the lidar xyz files, so full path and name, but without the index and extension")]
        public string lidar { get; set; }



        //csv path

        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "CSV path and name must only contain ASCII characters.")]
        [Option('c', "csv", Required = false, Default = "not defined",
            HelpText = "The full path for the .csv file containing the metadata. (including filename and extension)")]
        public string csv { get; set; }



        //extension

        [RegularExpression(@"^[\x20-\x7E]*$",
            ErrorMessage = "not valid extension")]
        [Option('e', "ext", Required = false, Default = "bmp",
            HelpText = "the fileformat/extension of the input images (jpg/bmp implemented)")]
        public string ext { get; set; }

        // verbose
        [Option('v', "verbose", Required = false, Default = false,
        HelpText = "If verbose is set, every transaction is printed to console")]
        public bool Verbose { get; set; }

    }
}
