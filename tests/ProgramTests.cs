using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace files_to_shm
{
    /// <summary>
    /// The built program run as a user runs it, under Mono.
    /// </summary>
    public class ProgramTests
    {
        static string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "files_to_shm.exe");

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
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(1, p.ExitCode);
            Assert.DoesNotContain("   at ", output);
            return output;
        }

        [Fact]
        public void OptionsArePrintedOrEndTheRunWithCodeOne()
        {
            Process p = Run("mono", exe + " -m 2 --cam0 a --cam1 b --cam2 c --cam3 d --cam4 e --cam5 f --off5 4");
            string settings = "";
            for (string line = ""; !line.StartsWith("CSV metadata:"); line = p.StandardOutput.ReadLine())
                settings += line + "\n";
            p.Kill();
            Assert.Contains("Cam0: a, frame offset: 0\nCam1: b, frame offset: 0\nCam2: c, frame offset: 0\n" +
                "Cam3: d, frame offset: 0\nCam4: e, frame offset: 0\nCam5: f, frame offset: 4\n", settings);

            string invalid = Fails("-m 0 --cam0 c0_");
            Assert.Contains("MaxImages must be greater than or equal to 1.", invalid);
            Assert.Contains("[ArgumentException] Invalid arguments!", invalid);

            string unparsed = Fails("-m 2");
            Assert.Contains("Required option 'cam0' is missing.", unparsed);
            Assert.Contains("MissingRequiredOptionError", unparsed);
        }
    }
}
