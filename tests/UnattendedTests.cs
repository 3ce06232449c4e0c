using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace valrorel.tests
{
    /// <summary>
    /// Starts without a user, and the repair of the tool's own folder.
    /// </summary>
    public class UnattendedTests
    {
        [Fact]
        public void ASilentStartRepairsByItselfAndClosesWhenARebootIsPending()
        {
            var sandbox = new Sandbox();
            Sandbox.Backup(sandbox.Install + "a.dll", "old");
            sandbox.RunTool("-st -repairautorun");
            Assert.Equal("old", File.ReadAllText(sandbox.Install + "a.dll"));
            Assert.False(Directory.Exists(Sandbox.BackupDir));
            Assert.Equal("uaclauncher.exe -st\n", sandbox.Launched);

            sandbox = new Sandbox();
            Sandbox.Backup(sandbox.Install + "a.dll", "old");
            Sandbox.SetValue(Registry.LocalMachine, Sandbox.RunOnceKey, "MELDANIXRollBackDNR", "valrorel.exe");
            sandbox.RunTool("-st -repairautorun");
            Assert.False(File.Exists(sandbox.Install + "a.dll"));
            Assert.False(File.Exists(sandbox.Install + "launched.txt"));
            Assert.Contains("Application state: RebootRequired", Sandbox.Log);
        }

        [Fact]
        public void ABackupOfTheToolsOwnFolderMakesItCopyItselfToTempAndStartTheCopyToRepair()
        {
            var sandbox = new Sandbox();
            string tool = sandbox.CopyTool();
            Sandbox.Backup(tool + "/helper.dll", "old");

            // The tool ends with Environment.Exit while its window is open; Mono's finalizers at that exit now and then
            // touch the closed display and end the process with 255.
            Sandbox.Run(Path.Combine(tool, "valrorel.exe"), "-st", checkExitCode: false);

            Match start = Regex.Match(Sandbox.Log, @"Starting process: valrorel.exe in  directory (.*) with command: -st -repairautorun -showDownloadRequired\n");
            Assert.True(start.Success, Sandbox.Log);
            string copy = start.Groups[1].Value.Replace('\\', '/');
            Assert.Equal(Directory.GetFiles(tool).Select(Path.GetFileName), Directory.GetFiles(copy).Select(Path.GetFileName));
            Assert.Contains("Exiting.", Sandbox.Log);
            // Mono can't start the copy: it leaves the backslash that ends the copy's working folder unmapped.
            Assert.True(File.Exists(Sandbox.BackupOf(tool + "/helper.dll")));
        }
    }
}
