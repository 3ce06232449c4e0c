/*
 * Drives the tool into a repair that fails, so that it reaches the download prompt, and then
 * checks three things: which views appear, which launcher command line is written, and what is
 * recorded under slot 0 of the rollback key. The repair fails because a backed-up file is not a
 * valid registry export. A local Server answers successive download requests with the responses
 * given to its constructor, in order. The class fixture supplies the signed installer's bytes
 * once, and every test in the class shares them. Each sandbox is built through FailingRepair,
 * whose server argument decides whether any download URL exists at all.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace valrorel.tests
{
    /// <summary>
    /// After a failed repair, the download of a signed installer from the test server.
    /// </summary>
    public class DownloadTests : IClassFixture<SignedLauncher>
    {
        /// <summary>
        /// Goes between a view's name and its message in every expected view string, bars included,
        /// so each assertion is written as name + View + message.
        /// </summary>
        private const string View = "|Repair Utility DejaVu Sans 14 White|";
        /// <summary>
        /// The slot these tests read, because nothing creates an earlier slot before the repair
        /// fails; a failure is recorded in the slot after the last existing one.
        /// </summary>
        private const string Slot = Sandbox.RollbackKey + @"\0";
        private readonly SignedLauncher signed;

        public DownloadTests(SignedLauncher signed)
        {
            this.signed = signed;
        }

        /// <summary>
        /// A sandbox whose repair fails, with the tool's copy downloading from the server.
        /// </summary>
        private static Sandbox FailingRepair(Server server)
        {
            var sandbox = new Sandbox();
            // A null server leaves installer.url null, which is how the failed-download test gets
            // its "Invalid url." reason.
            sandbox.SetSetting("installer.url", server == null ? null : server.Url);
            // Content that is not a registry file makes the .reg import fail, and that failure
            // sends the repair on to the download prompt.
            Sandbox.Backup("broken.reg", "not a registry file");
            return sandbox;
        }

        [Fact]
        public void DownloadStartsTheSignedLauncherAndRecordsTheSuccess()
        {
            // The first answer serves the clicked download and the second, with its extra true
            // flag, serves the unattended run further down.
            using (var server = new Server(Server.File(signed.Bytes, 1000), Server.File(signed.Bytes, 0, true)))
            {
                // views[0] is the download prompt answered with Yes, and views[1] is the
                // in-progress view that the script's second entry names.
                string[] views = FailingRepair(server).Click("-repairautorun -showDownloadRequired", "DownloadRequired=Yes,DownloadInProgress=None");

                Assert.Equal("DownloadInProgress" + View + "Downloading the installer...|-|Cancel|Marquee|No|588x328", views[1]);
                // The started launcher's command line is written to launched.txt in the temp
                // folder; an interactive run adds no /silent.
                Assert.Equal("aulauncher.exe /rollbackfailed\n", Sandbox.WaitForFile(Sandbox.TempDir + "launched.txt"));
                Assert.Equal("True", Sandbox.GetValue(Registry.CurrentUser, Slot, "AULDownloadSuccess"));

                // Unattended, the download starts by itself, here of a file sent without a length, and the launcher is
                // told to stay silent too.
                Sandbox.Run(Path.Combine(FailingRepair(server).CopyTool(), "valrorel.exe"), "-st");
                Assert.Equal("aulauncher.exe /rollbackfailed /silent\n", Sandbox.WaitForFile(Sandbox.TempDir + "launched.txt"));
            }
        }

        [Fact]
        public void AFailedDownloadShowsTheManualDownloadLinkAndRecordsWhy()
        {
            // The plain launcher file, unlike the fixture's signed copy, fails certificate
            // validation when served as the installer.
            var launcher = File.ReadAllBytes(Sandbox.Launcher);
            var cases = new[]
            {
                new { Answer = Server.Status(500), Reason = "System.Net.WebException" },
                new { Answer = Server.File(launcher), Reason = "AULauncher CertValidationFailed" },
                new { Answer = (System.Action<System.Net.HttpListenerResponse>)null, Reason = "Invalid url." }
            };
            foreach (var failure in cases)
            {
                // A null answer means no server at all; using accepts a null resource and skips
                // disposing it.
                using (Server server = failure.Answer == null ? null : new Server(failure.Answer))
                {
                    string[] views = FailingRepair(server).Click("-repairautorun -showDownloadRequired", "DownloadRequired=Yes,Error=No");

                    // The error view offers only Exit plus a link line, and the same address
                    // appears even when no server exists and installer.url is null.
                    Assert.Equal("Error" + View + "The installer could not be downloaded. Download it from http://127.0.0.1:8080/download|-|Exit|-|No|588x328"
                                 + "|link 56+30 http://127.0.0.1:8080/download", views[1]);
                    // The recorded reason is an exception type name for an HTTP error, a fixed
                    // code for a bad signature and a message for a missing URL.
                    Assert.Equal(failure.Reason, Sandbox.GetValue(Registry.CurrentUser, Slot, "AULDownloadFailReason"));
                    Assert.Equal("False", Sandbox.GetValue(Registry.CurrentUser, Slot, "AULDownloadSuccess"));
                }
            }
        }

        [Fact]
        public void CancelShowsTheReinstallPromptAndACancelledDownloadLeavesItsResultUnused()
        {
            // The first download succeeds, and the second fails, after each was cancelled; the third succeeds.
            using (var server = new Server(Server.File(signed.Bytes, 1500), Server.Status(500, 1000), Server.File(signed.Bytes, 2000)))
            {
                // Yes and No pick the view's first and second buttons, so the script downloads,
                // cancels, reinstalls, cancels again, reinstalls and lets the last download
                // finish.
                string[] views = FailingRepair(server).Click("-repairautorun -showDownloadRequired",
                                                             "DownloadRequired=Yes,DownloadInProgress=No,DownloadCancelled=Yes@2500,"
                                                             + "DownloadInProgress=No,DownloadCancelled=Yes,DownloadInProgress=None");

                Assert.Equal("DownloadCancelled" + View + "The download was cancelled. Reinstall now, or exit.|Reinstall|Exit|-|No|588x328", views[2]);
                Assert.Equal(6, views.Length); // the window went through every step before it closed
                Assert.Equal("aulauncher.exe /rollbackfailed\n", Sandbox.WaitForFile(Sandbox.TempDir + "launched.txt"));
                Assert.Equal("True", Sandbox.GetValue(Registry.CurrentUser, Slot, "AULDownloadSuccess"));
                // The successful final download leaves no fail reason, although the second,
                // cancelled attempt was answered with an error.
                Assert.Null(Sandbox.GetValue(Registry.CurrentUser, Slot, "AULDownloadFailReason"));
            }
        }
    }
}
