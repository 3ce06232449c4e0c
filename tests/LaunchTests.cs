/*
 * Covers starts where nothing needs rolling back: the tool runs directly, and any launch it makes
 * shows up in sandbox.Launched as the launcher's command line. The tool forwards its own arguments
 * with -repairautorun removed and --norollback appended. A pending CleanUp value makes it clear
 * the backup folder before launching.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace valrorel.tests
{
    /// <summary>
    /// A start with nothing to roll back hands on to the launcher.
    /// </summary>
    public class LaunchTests
    {
        [Fact]
        public void WithAnEmptyBackupFolderTheLauncherStartsWithTheToolsArgumentsUnlessNoautolaunch()
        {
            var sandbox = new Sandbox();
            // A backup folder that exists but is empty counts as nothing to roll back.
            Directory.CreateDirectory(Sandbox.BackupDir);

            // A launcher that -noautolaunch started would add its own line before the second run's.
            sandbox.RunTool("-noautolaunch");
            sandbox.RunTool("-foo -repairautorun");
            // Only one line exists, so the -noautolaunch run launched nothing.
            Assert.Equal("uaclauncher.exe -foo --norollback\n", sandbox.Launched);
            Assert.Contains("No rollback necessary", Sandbox.Log);
        }

        [Fact]
        public void CleanUpDeletesTheBackupFolderAndTheValueThenLaunches()
        {
            var sandbox = new Sandbox();
            Sandbox.SetValue(Registry.LocalMachine, Sandbox.RollbackKey, "CleanUp", "tempRollBack");
            Sandbox.SetValue(Registry.LocalMachine, Sandbox.RollbackKey, "InstallVersion", "2.0");
            Sandbox.Backup(@"app/bin/a.dll", "old");

            sandbox.RunTool("-st");

            Assert.False(Directory.Exists(Sandbox.BackupDir));
            Assert.Null(Sandbox.GetValue(Registry.LocalMachine, Sandbox.RollbackKey, "CleanUp"));
            // Only CleanUp is deleted; other values under the rollback key stay.
            Assert.Equal("2.0", Sandbox.GetValue(Registry.LocalMachine, Sandbox.RollbackKey, "InstallVersion"));
            Assert.Equal("uaclauncher.exe -st --norollback\n", sandbox.Launched);
            Assert.Contains("Cleaned up backup directory.", Sandbox.Log);
            Assert.Contains("Deleted CleanUp registry key", Sandbox.Log);
        }
    }
}
