/*
 * Loads per-frame sensor metadata from a semicolon-separated file into a table indexed by frame
 * number. Program.fillMetaData reads one row of that table per tick and packs it as eleven 4-byte
 * values. Rows missing from the file stay all zero, and a zero frameID is how the reader
 * recognises them.
 */
using System;
using System.IO;

namespace files_to_shm
{
    public struct metaLine
    {

        public int frameID;

        public float lat;

        public float lon;

        public float alt;

        public float vel;
        public float Ax;
        public float Ay;
        public float Az;

        public float Mx;

        public float My;

        public float Mz;
    }



    class CsvHandler
    {
        /// <summary>
        /// The length is maxImages + 1 so that frame numbers 1 to maxImages index it directly. It
        /// reads runParams when the object is constructed, so the handler must be built after
        /// ArgParse has run.
        /// </summary>
        public metaLine[] metadata = new metaLine[Program.runParams.maxImages+1];


        public void loadcsv(string csvpath)
        {

            if (File.Exists(csvpath))
            {
                StreamReader sr = new StreamReader(csvpath);
                sr.ReadLine();
                int linenum = 0;
                // The header row is skipped first. Reading stops at end of file or once frame
                // maxImages has been stored: with maxImages 3 the length is 4, so after frame 3
                // the test 4 < 4 fails.
                while (!sr.EndOfStream && linenum + 1 < metadata.Length)
                {

                    String line = sr.ReadLine();// Read the line
                    String[] arr = line.Split(';');
                    //[frameNr;lat [deg]; lon [deg];alt [m];velocity[m / s]; Ax[m/s ^ 2]; Ay[m /s ^ 2]; Az[m / s ^ 2]; Mx[mgauss]; My[mgauss]; Mz[mgauss]]
                    linenum = int.Parse(arr[0]);
                    // A frame number past maxImages has no row to go in, so reading stops there.
                    if (linenum >= metadata.Length)
                    {
                        break;
                    }
                    // Each row goes to the index named by its own frame number, not by its
                    // position in the file, so a repeated frame number overwrites the earlier row.
                    metadata[linenum].frameID = int.Parse(arr[0]);
                    metadata[linenum].lat = float.Parse(arr[1], Program.culture);
                    metadata[linenum].lon = float.Parse(arr[2], Program.culture);
                    metadata[linenum].alt = float.Parse(arr[3], Program.culture);
                    metadata[linenum].vel = float.Parse(arr[4], Program.culture);
                    metadata[linenum].Ax = float.Parse(arr[5], Program.culture);
                    metadata[linenum].Ay = float.Parse(arr[6], Program.culture);
                    metadata[linenum].Az = float.Parse(arr[7], Program.culture);
                    metadata[linenum].Mx = float.Parse(arr[8], Program.culture);
                    metadata[linenum].My = float.Parse(arr[9], Program.culture);
                    metadata[linenum].Mz = float.Parse(arr[10], Program.culture);



                }
                sr.Close();
            }
            else
            {
                Console.WriteLine("metadata file does not exist");

            }

        }



        public metaLine getMetaData(int id)
        {

            return metadata[id];
        }






    }
}
