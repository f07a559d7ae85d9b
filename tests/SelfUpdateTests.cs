using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace LormeRo.Tests
{
    public class SelfUpdateTests
    {
        private static void Run(string program, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
            {
                // Blocks until the process ends, so a failed build stops the test before its
                // output is used.
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static void CopyFolder(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Cutting the root length plus one separator keeps each file's relative path, so
                // this expects no trailing separator on from.
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        private static Version VersionOf(string exe)
        {
            try
            {
                // Reads only the assembly metadata, so the file is not kept loaded or locked by
                // the test.
                return AssemblyName.GetAssemblyName(exe).Version;
            }
            catch (IOException)
            {
                // A missing or busy file gives null, which keeps the polling loop waiting instead
                // of failing.
                return null;
            }
        }

        [Fact]
        public void NewerPublishedVersionReplacesTheProgramAndLeavesNoCopy()
        {
            var work = Path.Combine(Path.GetTempPath(), "LormeRo.SelfUpdateTests");
            var installed = Path.Combine(work, "installed", "LormeRo.exe");
            var update = Path.Combine(ProgramHarness.RepoRoot, "stubs", "cloud", "update");
            var copy = Path.Combine(Path.GetTempPath(), "LormeRo.update.exe");
            try
            {
                // The update server publishes a build of this program with a higher version.
                CopyFolder(Path.Combine(ProgramHarness.RepoRoot, "src"), Path.Combine(work, "src"));
                CopyFolder(Path.Combine(ProgramHarness.RepoRoot, "stubs", "openvpn", "bin"), Path.Combine(work, "stubs", "openvpn", "bin"));
                File.Copy(Path.Combine(ProgramHarness.RepoRoot, "stubs", "openvpn", "openvpn.csproj"), Path.Combine(work, "stubs", "openvpn", "openvpn.csproj"));
                // Referenced projects are not rebuilt, which is why the openvpn stub output and
                // project file are copied beside the sources first.
                Run("dotnet", $"build \"{work}/src/LormeRo.csproj\" -nologo -v q -p:Version=9.9.9.9 -p:BuildProjectReferences=false -o \"{work}/new\"");
                Directory.CreateDirectory(update);
                File.Copy(Path.Combine(work, "new", "LormeRo.exe"), Path.Combine(update, "LormeRo.exe"));

                // The installed program is this build, in a folder of its own.
                CopyFolder(Path.Combine(ProgramHarness.RepoRoot, "src", "bin", "Debug", "net48"), Path.GetDirectoryName(installed));
                Process.Start(new ProcessStartInfo("mono", $"\"{installed}\"") { UseShellExecute = false }).Dispose();

                // Polls every 100 ms, up to 600 times (about 60 seconds), until both conditions
                // hold.
                for (var i = 0; i < 600 && (VersionOf(installed) != new Version(9, 9, 9, 9) || File.Exists(copy)); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(new Version(9, 9, 9, 9), VersionOf(installed));
                Assert.False(File.Exists(copy));
            }
            finally
            {
                // Matches the full command line that contains the installed path, and runs even
                // when an assertion fails.
                Process.Start(new ProcessStartInfo("pkill", $"-f \"{installed}\"") { UseShellExecute = false }).WaitForExit();
                Directory.Delete(update, true);
                Directory.Delete(work, true);
            }
        }
    }
}
