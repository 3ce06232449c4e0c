/*
 * Runs the repair through Sandbox.Click, which returns each view shown as a string of view name,
 * title, message, buttons, progress style, right-to-left flag and size. Each test then checks what
 * the repair did to files, the registry and the launch. Backups are staged with Sandbox.Backup and
 * found again with BackupOf. A failed repair is recorded under a numbered slot of the rollback key
 * and, with -showDownloadRequired, leads to the download prompt. The tests cover the prompt's
 * skin, a full repair, a partial failure, cancelling, a pending reboot, slot numbering and toolbar
 * registration.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace valrorel.tests
{
    /// <summary>
    /// The repair window and the repair it runs, clicked through the test driver.
    /// </summary>
    public class RepairTests
    {
        private const string Title = "Repair Utility DejaVu Sans 14 White";
        /// <summary>
        /// Stops before the right-to-left field, so each test appends Yes or No and the size
        /// itself.
        /// </summary>
        private const string RepairPrompt = "RollbackRequired|" + Title + "|The last update did not finish. Repair restores the previous version.|Repair|Later|-|";
        private const string DownloadPrompt = "DownloadRequired|" + Title + "|The repair did not succeed. Download the installer to reinstall.|Download|Cancel|-|No|588x328";

        [Fact]
        public void TheRepairPromptIsSkinnedFromTheSettingsRightToLeftForAnRtlLanguageAndLaterCloses()
        {
            var sandbox = new Sandbox();
            Sandbox.Backup(sandbox.Install + "a.dll", "old");

            // No picks Later, which closes without repairing: the backup stays and nothing is
            // launched.
            Assert.Equal(new[] { RepairPrompt + "No|588x328" }, sandbox.Click("", "RollbackRequired=No"));
            Assert.True(File.Exists(Sandbox.BackupOf(sandbox.Install + "a.dll")));
            Assert.False(File.Exists(sandbox.Install + "launched.txt"));

            // LC_ALL is saved and restored in finally so the right-to-left locale does not leak
            // into other tests run in the same process.
            string language = System.Environment.GetEnvironmentVariable("LC_ALL");
            System.Environment.SetEnvironmentVariable("LC_ALL", "he_IL.UTF-8");
            try
            {
                Assert.Equal(new[] { RepairPrompt + "Yes|588x328" }, sandbox.Click("", "RollbackRequired=No"));
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("LC_ALL", language);
            }
        }

        [Fact]
        public void RepairRestoresFilesImportsRegDeletesNewInstallsKeepsARegisteredToolbarAndLaunches()
        {
            var sandbox = new Sandbox();
            string install = sandbox.Install;
            Directory.CreateDirectory(install + "bin");
            // The current files stand for the failed update: a.dll is newer than its backup, a
            // journal file is left over, and three new items are listed for removal.
            File.WriteAllText(install + "bin/a.dll", "new");
            File.WriteAllText(install + "resource.db.journal", "");
            File.WriteAllText(install + "added.dll", "");
            Directory.CreateDirectory(install + "addedDir/sub");
            File.WriteAllText(install + "MeldanixToolbar2.dll", "");
            Sandbox.Backup(install + "bin/a.dll", "old a");
            // Restored under the install root's first three characters, so also outside the install folder.
            Sandbox.Backup(sandbox.Root + "/other/b.txt", "old b");
            Sandbox.Backup("settings.reg", "Windows Registry Editor Version 5.00\r\n\r\n[HKEY_LOCAL_MACHINE\\SOFTWARE\\MelvaTo\\PCDr\\Restored]\r\n\"Value\"=\"yes\"\r\n");
            // The empty line between entries must be skipped, not read as a path.
            Sandbox.Backup("listOfNewInstalls.txt", install + "added.dll\n\n" + install + "addedDir\n" + install + "MeldanixToolbar2.dll\n");
            Sandbox.Backup("download.tmp", "");
            // ToolbarDll and ProgRoot, with a CLSID in-process server path under the install
            // folder, make the toolbar count as registered.
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.BaseKey, "ToolbarDll", "MeldanixToolbar.dll");
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.BaseKey, "ProgRoot", install);
            Sandbox.SetValue(Registry.ClassesRoot, @"CLSID\{7B3E}\InprocServer32", "", install + "MeldanixToolbar.dll");
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.RollbackKey, "ShowToolbar", 1);

            // After a real repair the launcher gets the forwarded arguments without --norollback,
            // and -showDownloadRequired is not forwarded.
            Assert.Equal(new[] { RepairPrompt + "No|588x328" }, sandbox.Click("-x -showDownloadRequired", "RollbackRequired=Yes"));

            Assert.Equal("old a", File.ReadAllText(install + "bin/a.dll"));
            Assert.Equal("old b", File.ReadAllText(sandbox.Root + "/other/b.txt"));
            Assert.Equal("yes", Sandbox.GetValue(Registry.LocalMachine, Sandbox.BaseKey + @"\Restored", "Value"));
            Assert.False(File.Exists(install + "added.dll"));
            Assert.False(Directory.Exists(install + "addedDir"));
            Assert.True(File.Exists(install + "MeldanixToolbar2.dll"), "a toolbar DLL is deleted at the next reboot");
            // The journal file is deleted even though no list names it.
            Assert.False(File.Exists(install + "resource.db.journal"));
            Assert.False(Directory.Exists(Sandbox.BackupDir));
            Assert.Null(Sandbox.GetValue(Registry.CurrentUser, Sandbox.RollbackKey, "ShowToolbar"));
            Assert.Equal("uaclauncher.exe -x\n", sandbox.Launched);
        }

        [Fact]
        public void AFileThatCantBeRestoredIsRecordedWithTheVersionsAndLeavesItsBackupForTheDownloadPrompt()
        {
            var sandbox = new Sandbox();
            string install = sandbox.Install;
            // A folder at the path where the backed-up a.dll must go makes that restore fail.
            Directory.CreateDirectory(install + "bin/a.dll");
            Sandbox.Backup(install + "first.txt", "old first");
            Sandbox.Backup(install + "bin/a.dll", "old a");
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.RollbackKey, "PreviousVersion", "1.0");
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.RollbackKey, "InstallVersion", "2.0");

            // The partial failure moves on to the download prompt, and No there exits without
            // launching.
            string[] views = sandbox.Click("", "RollbackRequired=Yes,DownloadRequired=No");

            Assert.Equal(DownloadPrompt, views[1]);
            string slot = Sandbox.RollbackKey + @"\0";
            // The reason and the FailedRollbackFiles subkey both name the failed file, and the
            // subkey holds exactly one value, so first.txt is not listed.
            Assert.Contains("install/bin/a.dll", (string)Sandbox.GetValue(Registry.CurrentUser, slot, "RollbackFailedReason"));
            using (RegistryKey files = Registry.CurrentUser.OpenSubKey(slot + @"\FailedRollbackFiles"))
            {
                Assert.EndsWith("install/bin/a.dll", files.GetValueNames().Single());
            }
            // The versions are copied from the rollback key into the slot beside the timestamp.
            Assert.NotNull(Sandbox.GetValue(Registry.CurrentUser, slot, "Timestamp"));
            Assert.Equal("1.0", Sandbox.GetValue(Registry.CurrentUser, slot, "PreviousVersion"));
            Assert.Equal("2.0", Sandbox.GetValue(Registry.CurrentUser, slot, "InstallVersion"));
            // Files in a folder go before its subfolders: first.txt was restored, a.dll's backup stays.
            Assert.Equal("old first", File.ReadAllText(install + "first.txt"));
            // A backup is deleted as soon as its file is restored, so only the backups of files
            // still unrestored remain.
            string backup = Sandbox.BackupOf(install);
            Assert.False(File.Exists(backup + "first.txt"));
            Assert.True(File.Exists(backup + "bin/a.dll"));
            Assert.False(File.Exists(install + "launched.txt"));
        }

        [Fact]
        public void CancelDuringTheRepairShowsTheCancelledPrompt()
        {
            var sandbox = new Sandbox();
            // The many backups keep the restore running long enough for the Cancel click to arrive
            // while files are still being copied.
            for (int i = 0; i < 3000; i++)
            {
                Sandbox.Backup(sandbox.Install + "many/" + i + ".txt", "old");
            }

            // Yes starts the repair, No on the in-progress view cancels it, and No on the
            // cancelled prompt exits.
            string[] views = sandbox.Click("", "RollbackRequired=Yes,RollbackInProgress=No,RepairCancelled=No");

            Assert.Equal("RollbackInProgress|" + Title + "|Restoring the previous version...|-|Cancel|Continuous|No|588x328", views[1]);
            Assert.Equal("RepairCancelled|" + Title + "|The repair was cancelled. Repair now, or exit.|Repair|Exit|-|No|588x328", views[2]);
            // Backups remain, so the cancel stopped the restore midway, and a cancel writes no
            // failure slot.
            Assert.True(Directory.GetFiles(Sandbox.BackupOf(sandbox.Install + "many")).Length > 0);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Sandbox.RollbackKey + @"\0"));
        }

        [Fact]
        public void APendingRebootShowsTheRebootPromptAndRebootStartsTheShutdownThroughApplauncher()
        {
            var sandbox = new Sandbox();
            Sandbox.Backup(sandbox.Install + "a.dll", "old");
            // A RunOnce entry for the tool means a reboot is pending, so the reboot prompt
            // replaces the repair prompt and nothing is restored.
            Sandbox.SetValue(Registry.LocalMachine, Sandbox.RunOnceKey, "MELDANIXRollBackDNR", "valrorel.exe");

            Assert.Equal(new[] { "RebootRequired|" + Title + "|Restart the computer to finish the repair.|Restart|Exit|-|No|588x328" },
                         sandbox.Click("", "RebootRequired=Yes"));

            // Mono's Process.Start drops the backslashes of "%SystemRoot%\System32\shutdown.exe".
            Assert.Equal("applauncher.exe %SystemRoot%System32shutdown.exe -r -t 0\n", sandbox.Launched);
            Assert.True(File.Exists(Sandbox.BackupOf(sandbox.Install + "a.dll")));
        }

        [Fact]
        public void AFailedRepairIsRecordedUnderTheSlotAfterTheLastOneWrappingAfter99()
        {
            // Each pair holds the last existing slot and the slot expected next; after 99 the
            // numbering wraps to 0.
            foreach (var slots in new[] { new[] { "4", "5" }, new[] { "99", "0" } })
            {
                var sandbox = new Sandbox();
                Sandbox.SetValue(Registry.CurrentUser, Sandbox.RollbackKey + @"\" + slots[0], "RollbackFailedReason", "earlier");
                Sandbox.Backup("broken.reg", "not a registry file");

                // No closes the download prompt that follows the failure.
                sandbox.Click("-repairautorun -showDownloadRequired", "DownloadRequired=No");

                Assert.StartsWith("Failed to import .reg: ", (string)Sandbox.GetValue(Registry.CurrentUser, Sandbox.RollbackKey + @"\" + slots[1], "RollbackFailedReason"));
                // The earlier record is left untouched when the new one is written.
                Assert.Equal("earlier", Sandbox.GetValue(Registry.CurrentUser, Sandbox.RollbackKey + @"\" + slots[0], "RollbackFailedReason"));
            }
        }

        [Fact]
        public void ARecordedToolbarThatCantBeRegisteredFailsTheRepairUnlessStartedWithNoautolaunch()
        {
            var sandbox = new Sandbox();
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.BaseKey, "ToolbarDll", "MeldanixToolbar.dll");
            Sandbox.SetValue(Registry.CurrentUser, Sandbox.BaseKey, "ProgRoot", sandbox.Install);
            Sandbox.Backup(sandbox.Install + "a.dll", "old");

            // From RunOnce the toolbar host may not be there yet: the failure is recorded, but the repair counts and
            // the backup folder stays for a later start.
            sandbox.RunTool("-st -repairautorun -noautolaunch");
            Assert.Equal("old", File.ReadAllText(sandbox.Install + "a.dll"));
            // After the restore, only listOfNewInstalls.txt remains in the backup folder.
            Assert.Equal(new[] { Path.Combine(Sandbox.BackupDir, "listOfNewInstalls.txt") }, Directory.GetFiles(Sandbox.BackupDir, "*", SearchOption.AllDirectories));
            string slot = Sandbox.RollbackKey + @"\0";
            Assert.Equal("After successful rollback, could not install the old toolbar.", Sandbox.GetValue(Registry.CurrentUser, slot, "RollbackFailedReason"));
            // This unattended run writes no Timestamp; the interactive run below writes one in the
            // next slot.
            Assert.Null(Sandbox.GetValue(Registry.CurrentUser, slot, "Timestamp"));

            // The backup folder that stayed lets a second start repair again; Single shows that
            // only the download prompt appeared, with no repair prompt before it.
            Assert.Equal(DownloadPrompt, sandbox.Click("-repairautorun -showDownloadRequired", "DownloadRequired=No").Single());
            slot = Sandbox.RollbackKey + @"\1";
            Assert.Equal("After successful rollback, could not install the old toolbar.", Sandbox.GetValue(Registry.CurrentUser, slot, "RollbackFailedReason"));
            Assert.NotNull(Sandbox.GetValue(Registry.CurrentUser, slot, "Timestamp"));
        }
    }
}
