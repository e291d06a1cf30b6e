/*
 * Runs the built UserInstallRemover.dll as a child dotnet process against a per-user folder tree
 * created under a fresh temp directory, then checks its standard output and which files remain.
 * Each test lays out folders with At, empty files with Touch and uninstaller executables with
 * Uninstaller, then calls Run with the exit code to place in UNINSTALL_EXIT_CODE. Dispose removes
 * the whole tree afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UserInstallRemover.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Local = "AppData\\Local\\";
        const string Roaming = "AppData\\Roaming";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own empty temp
        /// directory and tests never see each other's files.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Builds a path inside the temp tree under the given user's folder; parts are joined
        /// first, so At("alice", Local, "SampleApp") names alice's SampleApp folder.
        /// </summary>
        string At(string user, params string[] parts)
        {
            return Path.Combine(root, "c:\\Users", user, Path.Combine(parts));
        }

        void Touch(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "");
        }

        /// <summary>
        /// Copies the "uninstall" file shipped next to the test assembly to the given path,
        /// creating parent folders first, so the remover finds a runnable uninstaller there.
        /// </summary>
        void Uninstaller(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "uninstall"), path);
        }

        /// <summary>
        /// Asserts the remover itself exits with 0 in every case, including when the uninstallers
        /// report failure through exitCode.
        /// </summary>
        string Run(string exitCode, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UserInstallRemover.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["UNINSTALL_EXIT_CODE"] = exitCode;
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a child blocked on a
                // full output pipe cannot stall the wait.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void NoAppNameExitsAndTouchesNothing()
        {
            Uninstaller(At("alice", Local, "SampleApp", "Update.exe"));

            var output = Run("0");

            // With no arguments only this message is printed, and the existing install folder is
            // left in place.
            Assert.Equal("Exiting: No app name provided" + Environment.NewLine, output);
            Assert.True(Directory.Exists(At("alice", Local, "SampleApp")));
        }

        [Fact]
        public void RemovesOldInstallOfEveryUserButNotSettings()
        {
            foreach (var user in new[] { "alice", "bob" })
            {
                Uninstaller(At(user, Local, "SampleApp", "Update.exe"));
                Touch(At(user, Local, "Other", "keep"));
                Touch(At(user, Roaming, "SampleApp", "storage", "data"));
            }

            var output = Run("0", "SampleApp");

            Assert.Contains("Update.exe --uninstall", output);
            Assert.EndsWith("Done" + Environment.NewLine, output);
            foreach (var user in new[] { "alice", "bob" })
            {
                Assert.False(Directory.Exists(At(user, Local, "SampleApp")));
                Assert.True(File.Exists(At(user, Local, "Other", "keep")));
                Assert.True(File.Exists(At(user, Roaming, "SampleApp", "storage", "data")));
            }
        }

        [Fact]
        public void RemovesNewInstall()
        {
            Uninstaller(At("alice", Local, "Programs", "SampleApp", "Uninstall SampleApp.exe"));

            var output = Run("0", "SampleApp");

            Assert.Contains("Uninstall SampleApp.exe /S _?=" + Path.Combine("c:\\Users", "alice", Local, "Programs", "SampleApp") + "\n", output);
            Assert.False(Directory.Exists(At("alice", Local, "Programs", "SampleApp")));
        }

        [Fact]
        public void FailedUninstallKeepsInstalls()
        {
            Uninstaller(At("alice", Local, "SampleApp", "Update.exe"));
            Uninstaller(At("alice", Local, "Programs", "SampleApp", "Uninstall SampleApp.exe"));

            var output = Run("1", "SampleApp");

            // Splitting on the message and subtracting one counts its occurrences: two failing
            // uninstallers give three pieces, so the count is 2.
            Assert.Equal(2, output.Split("Uninstaller exit code: 1").Length - 1);
            Assert.True(File.Exists(At("alice", Local, "SampleApp", "Update.exe")));
            Assert.True(File.Exists(At("alice", Local, "Programs", "SampleApp", "Uninstall SampleApp.exe")));
        }

        [Fact]
        public void UninstallerThatRemovedItsFolderDoesNotStopTheRun()
        {
            foreach (var uninstaller in new[] { At("alice", Local, "SampleApp", "Update.exe"), At("alice", Local, "Programs", "SampleApp", "Uninstall SampleApp.exe") })
            {
                Uninstaller(uninstaller);
                // Replaces the copied uninstaller with a shell script that deletes its own folder,
                // so the remover's later delete of that folder has nothing left to remove.
                File.WriteAllText(uninstaller, "#!/bin/sh\nrm -r \"$(dirname \"$0\")\"\n");
            }

            var output = Run("0", "SampleApp");

            // One delete failure is expected for each of the two installs, and the run must still
            // reach "Done".
            Assert.Equal(2, output.Split("Failed to delete directory").Length - 1);
            Assert.EndsWith("Done" + Environment.NewLine, output);
        }

        [Fact]
        public void RemovesSettingsButLogOnlyWhereStorageExists()
        {
            Touch(At("alice", Roaming, "SampleApp", "settings.json"));
            Touch(At("alice", Roaming, "SampleApp", "log.log"));
            Touch(At("alice", Roaming, "SampleApp", "storage", "data"));
            Touch(At("alice", Roaming, "SampleApp", "cache", "data"));
            Touch(At("bob", Roaming, "SampleApp", "settings.json"));

            Run("0", "SampleApp", "RemoveSettings");

            // Of alice's files, only log.log may remain; bob has no storage folder, so his
            // settings.json must survive.
            Assert.Equal(new[] { At("alice", Roaming, "SampleApp", "log.log") },
                Directory.GetFileSystemEntries(At("alice", Roaming, "SampleApp")));
            Assert.True(File.Exists(At("bob", Roaming, "SampleApp", "settings.json")));
        }
    }
}
