/*
 * Runs the built program as a child process and checks what it prints and how it exits. Run starts
 * any command with all three streams redirected, and Fails uses it for bad arguments under Mono.
 * The key test drives the program through a terminal made by script and judges pause, resume,
 * reset and Enter from the order of its send lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace files_to_shm
{
    /// <summary>
    /// The built program run as a user runs it, under Mono; keys need a terminal, which script gives.
    /// </summary>
    public class ProgramTests
    {
        static string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files_to_shm.exe");

        /// <summary>
        /// Redirecting the streams requires UseShellExecute to be false.
        /// </summary>
        static Process Run(string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return Process.Start(info);
        }

        static string Fails(string arguments)
        {
            Process p = Run("mono", exe + " " + arguments);
            // Both streams are read to the end, so error text from either one lands in the
            // returned string.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(1, p.ExitCode);
            // A line starting with three spaces and 'at' would be a stack trace frame, so errors
            // must arrive as plain messages.
            Assert.DoesNotContain("   at ", output);
            return output;
        }

        [Fact]
        public void OptionsArePrintedOrEndTheRunWithCodeOne()
        {
            Process p = Run("mono", exe + " -m 2 --cam0 a --cam1 b --cam2 c --cam3 d --cam4 e --cam5 f --off5 4");
            string settings = "";
            // Collects lines up to the CSV metadata heading; the first pass adds an empty line
            // because line starts empty.
            for (string line = ""; !line.StartsWith("CSV metadata:"); line = p.StandardOutput.ReadLine())
                settings += line + "\n";
            p.Kill();
            // Only --off5 was given, so Cam5 shows offset 4 and the rest the default 0.
            Assert.Contains("Cam0: a, frame offset: 0\nCam1: b, frame offset: 0\nCam2: c, frame offset: 0\n" +
                "Cam3: d, frame offset: 0\nCam4: e, frame offset: 0\nCam5: f, frame offset: 4\n", settings);

            string invalid = Fails("-m 0 --cam0 c0_");
            Assert.Contains("MaxImages must be greater than or equal to 1.", invalid);
            Assert.Contains("[ArgumentException] Invalid arguments!", invalid);

            string unparsed = Fails("-m 2");
            Assert.Contains("Required option 'cam0' is missing.", unparsed);
            Assert.Contains("MissingRequiredOptionError", unparsed);
        }

        [Fact]
        public void KeysPauseResumeResetAndEnterDriveOneTimer()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            // Three bitmaps, c0_1.bmp to c0_3.bmp, 1 to 3 pixels wide, match -m 3 and the c0_
            // prefix.
            for (int n = 1; n <= 3; n++)
                using (Bitmap image = new Bitmap(n, 1))
                    image.Save(Path.Combine(dir, "c0_" + n + ".bmp"), ImageFormat.Bmp);

            // script runs the command on a pseudo-terminal and writes its own typescript to
            // /dev/null.
            Process p = Run("script", "-qec \"mono " + exe + " -b " + dir + " -m 3 --cam0 c0_ -v -d 400\" /dev/null");
            List<string> lines = new List<string>();
            List<string> sent = new List<string>();
            p.OutputDataReceived += (s, e) =>
            {
                // The handler runs on another thread, so lines and sent are touched only under
                // this lock.
                lock (lines)
                {
                    lines.Add(e.Data);
                    if (e.Data != null && e.Data.Contains(" to shared mem id: "))
                        sent.Add(e.Data.Trim());
                }
            };
            p.BeginOutputReadLine();

            // Keys go half a period after a tick and 3.5 periods apart: one timer sends 4 frames
            // between two keys.
            while (sent.Count == 0)
                Thread.Sleep(10);
            Thread.Sleep(200);
            List<int> atKey = new List<int>();
            foreach (char key in "ppr\r")
            {
                // atKey[k] counts the sends before key k, so sent[atKey[k]] is the first send
                // after it.
                lock (lines)
                    atKey.Add(sent.Count);
                p.StandardInput.Write(key);
                p.StandardInput.Flush();
                Thread.Sleep(1400);
            }
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
            Directory.Delete(dir, true);

            string output = string.Join("\n", lines);
            Assert.Contains("Pause", output);
            Assert.Contains("Resume", output);
            Assert.DoesNotContain(".bmp does not exist", output);
            // The part of a send line before ' to ' is the file path.
            string File(int i) => sent[i].Substring(0, sent[i].IndexOf(" to "));
            // While paused, each send repeats the file sent first after the pause.
            for (int i = atKey[0] + 1; i < atKey[1]; i++)
                Assert.Equal(File(atKey[0]), File(i));
            // The second p resumes, so the file advances again.
            Assert.NotEqual(File(atKey[1]), File(atKey[1] + 1));
            // r goes back to the first image.
            Assert.EndsWith("c0_1.bmp", File(atKey[2]));
            // In every gap the send line's last character, the end of the shared memory id,
            // changes from one send to the next.
            for (int k = 0; k < 3; k++)
            {
                Assert.Equal(4, atKey[k + 1] - atKey[k]);
                for (int i = atKey[k] + 1; i < atKey[k + 1]; i++)
                    Assert.NotEqual(sent[i - 1].Last(), sent[i].Last());
            }
        }
    }
}
