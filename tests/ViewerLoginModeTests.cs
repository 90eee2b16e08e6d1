using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalneNix.AutoCAD.StreetSmart.Tests
{
    /// <summary>
    /// Runs the built viewer's sign-in mode under Mono with Xvfb. The viewer must be built first
    /// into build/PanoramaViewer/.
    /// </summary>
    public class ViewerLoginModeTests
    {
        const int TimeoutMs = 60000;

        /// <summary>
        /// xvfb-run does not wait for its server to end, so each run starts at a new display
        /// number rather than reach the last one's server while it is still going down.
        /// </summary>
        static int displayNumber = 100 + Environment.ProcessId % 1000 * 10;

        [Theory]
        [InlineData("--login http://localhost/cb?code=a%20b&state=s1 http://localhost/cb", "code=a%20b&state=s1", 0)]
        [InlineData("--login http://localhost/cb?error=access_denied http://localhost/cb", "error=access_denied&error_description=", 1)]
        [InlineData("--login http://localhost/cb", "", 2)]
        public void LoginModePrintsTheCallbackAndExits(string args, string expectedOutput, int expectedExitCode)
        {
            string exe = Path.Combine(RepoRoot(), "build", "PanoramaViewer", "DalneNix.AutoCAD.PanoramaViewer.exe");
            Assert.True(File.Exists(exe), "viewer not built: " + exe);

            var psi = new ProcessStartInfo("xvfb-run")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            foreach (var arg in new[] { "-a", "-n", (displayNumber++).ToString(), "mono", exe })
                psi.ArgumentList.Add(arg);
            foreach (var arg in args.Split(' '))
                psi.ArgumentList.Add(arg);

            using var process = Process.Start(psi);
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(TimeoutMs))
            {
                process.Kill(entireProcessTree: true);
                Assert.Fail("the viewer did not exit within " + TimeoutMs + " ms");
            }

            Assert.Equal(expectedOutput, output.Result.Trim());
            Assert.Equal(expectedExitCode, process.ExitCode);
        }

        /// <summary>
        /// The folder above the test output that holds the viewer's project folder.
        /// </summary>
        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "DalneNix.AutoCAD.PanoramaViewer")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            return dir.FullName;
        }
    }
}
