/*
 * Tests the UninsetFiles program. Given a process id, it is expected to stop that process only
 * when the process is named setup, then delete everything in its own folder except its four files,
 * and print what it did. Each test installs a fresh copy alongside extra files to remove, and
 * starts a renamed sleep process as the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ElreRia.UpgradePackage.Tests
{
    // Runs the built apphost from a folder of its own, as the setup process starts it; never from the build folder.
    public class UninsetFilesTests
    {
        static string Install()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            // These four files are the program and what it needs to run, and the tests expect them
            // to be all that remains.
            foreach (string name in new[] { "UninsetFiles", "UninsetFiles.dll", "UninsetFiles.runtimeconfig.json", "UninsetFiles.deps.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));
            File.WriteAllText(Path.Combine(folder, "extra.txt"), "x");
            File.WriteAllText(Path.Combine(folder, "sub", "inner.txt"), "x");
            return folder;
        }

        static string Run(string folder, params string[] args)
        {
            using (var p = Process.Start(new ProcessStartInfo(Path.Combine(folder, "UninsetFiles"), args) { RedirectStandardOutput = true }))
            {
                // Reading all of the output before WaitForExit keeps a full pipe buffer from
                // blocking the child process.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        static Process Sleep(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // Copying /bin/sleep under a new name gives a process with that name that lives for 30
            // seconds, so these tests require Unix.
            File.Copy("/bin/sleep", Path.Combine(folder, name));
            File.SetUnixFileMode(Path.Combine(folder, name), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            return Process.Start(Path.Combine(folder, name), "30");
        }

        [Fact]
        public void KillsSetupAndClearsItsFolder()
        {
            string folder = Install();
            using (var setup = Sleep("setup"))
            {
                string output = Run(folder, setup.Id.ToString());

                Assert.True(setup.WaitForExit(5000));
                Assert.Contains("结束 setup", output);
                Assert.Contains("delete files " + Path.Combine(folder, "extra.txt"), output);
                Assert.Contains("delete dir " + Path.Combine(folder, "sub"), output);
                Assert.EndsWith("exit" + Environment.NewLine, output);
                // Only the four installed files remain, because extra.txt and sub have been
                // removed.
                Assert.Equal(4, Directory.GetFileSystemEntries(folder).Length);
                Assert.True(File.Exists(Path.Combine(folder, "UninsetFiles")));
            }
        }

        [Fact]
        public void LeavesOtherProcessesAndDoesNothingWithoutArgument()
        {
            string folder = Install();
            // With no argument, the program prints nothing and deletes nothing.
            Assert.Equal("", Run(folder));
            Assert.True(File.Exists(Path.Combine(folder, "extra.txt")));

            using (var other = Sleep("other"))
            {
                Run(folder, other.Id.ToString());
                // A process that is not named setup keeps running and has to be killed here.
                Assert.False(other.HasExited);
                other.Kill();
            }
        }
    }
}
