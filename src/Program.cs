/*
 * Entry point that decides between cleaning up after a finished rollback, showing the rollback
 * window, or going straight to starting the launcher. Registry values under the rollback root and
 * the contents of the rollback folder drive the choice; the installation directory is resolved
 * first because Launch needs it. Errors on every path are only logged, and the logger is disposed
 * last.
 */
using System;
using System.IO;
using System.Windows.Forms;
using appupdatercommon.utilities;

namespace valrorel
{
    static class Program
    {
        [STAThread]
        static void Main ()
        {
            System.Threading.Thread.CurrentThread.Name = "MainGUI";
            Application.EnableVisualStyles ();
            Application.SetCompatibleTextRenderingDefault (false);
            // Relative paths, such as the XML files ResourceManager looks for, resolve against
            // this folder.
            Environment.CurrentDirectory = Application.StartupPath;

            var rr = RegistryReader.Open (appupdatercommon.utilities.Registry.Hive.LocalMachine, RollbackUtility.InstallRegRoot);
            var installPath = (rr == null) ? "" : rr.Read ("ProgRoot", "");
            // Without a usable ProgRoot value the parent of the startup folder is used: a startup
            // path C:\App\bin gives C:\App\..\.
            InstallationDirectory = string.IsNullOrEmpty (installPath) ? Path.GetDirectoryName(Application.StartupPath) + @"\..\" : installPath;

            Logger.Instance.Info ("Command line: " + Environment.CommandLine);
            try
            {
                // Cleanup is checked before rollback, so a CleanUp value wins even while the
                // folder still holds files; after cleaning, the launcher starts directly.
                if (ShouldClean())
                {
                    Logger.Instance.Info ("Cleaning backup directory.");
                    CleanRollBackDir ();
                    Launch ();
                }
                else if (NeedRollback ())
                {
                    Logger.Instance.Info ("Launching window for rollback.");
                    var form = new Form1 ();
                    Application.Run (form);
                }
                else
                    Launch ();
            }
            catch (Exception e)
            {
                LogGlobalException ("Unhandled general exception", e);
            }

            Logger.Instance.Dispose ();
        }

        public static string InstallationDirectory
        {
            get;
            private set;
        }

        /// <summary>
        /// Deletes the rollback folder recursively, then removes the CleanUp value so the next
        /// start does not clean again; any exception is logged and ends the cleanup where it
        /// happened.
        /// </summary>
        private static void CleanRollBackDir ()
        {
            string folder = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
            var rollbackdir = folder + @"\PCDr\tempRollBack";
            try
            {
                if (Directory.Exists (rollbackdir))
                    Directory.Delete (rollbackdir, true);
                Logger.Instance.Info ("Cleaned up backup directory.");
                var r = RegistryReader.Open (appupdatercommon.utilities.Registry.Hive.LocalMachine, RollbackUtility.RollbackRegRoot);
                if (r == null)
                    return;
                if (!r.Values.Contains ("CleanUp"))
                    return;
                var w = r.OpenWriterHere(null);
                if (w == null)
                    return;
                w.DeleteValue ("CleanUp");
                Logger.Instance.Info ("Deleted CleanUp registry key");
            }
            catch (Exception e)
            {
                LogGlobalException ("CleanUp Exception", e);
            }
        }

        private static bool ShouldClean ()
        {
            var r = RegistryReader.Open (appupdatercommon.utilities.Registry.Hive.LocalMachine, RollbackUtility.RollbackRegRoot);
            if (r != null)
            {
                // Only the presence of CleanUp counts; its data is never examined.
                var cleanUp = r.Read ("CleanUp", (object)null);
                if (cleanUp != null)
                {
                    Logger.Instance.Info("CleanUp registry present.");
                    return true;
                }
            }
            return false;
        }

        private static bool NeedRollback ()
        {
            string folder = Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData);
            var rollbackdir = folder + @"\PCDr\tempRollBack"; 
            // A folder holding only empty subfolders counts as needing no rollback.
            if (!Directory.Exists (rollbackdir) || Directory.GetFiles (rollbackdir, "*", SearchOption.AllDirectories).Length == 0)
            {
                Logger.Instance.Info("No rollback necessary. No files in the backup directory.");
                return false;
            }
            Logger.Instance.Info("Backup directory contains files. Rollback is needed.");
            return true;
        }

        /// <summary>
        /// The -noautolaunch switch anywhere in the raw command line skips launching. Otherwise the
        /// arguments after the program path are rejoined, quoting any that contain a space: -silent
        /// and C:\My Files give -silent "C:\My Files". Every -repairautorun is then stripped and
        /// --norollback appended.
        /// </summary>
        private static void Launch()
        {
            if (Environment.CommandLine.Contains ("-noautolaunch"))
                return;
            string arguments = "";
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length; i++)
            {
                if (!string.IsNullOrEmpty (arguments))
                    arguments += " ";
                arguments += args[i].Contains (" ") ? "\"" + args[i] + "\"" : args[i];
            }
            RollbackUtility.StartProcess (InstallationDirectory, "uaclauncher.exe", arguments.Replace("-repairautorun", "") + " --norollback");
        }

        public static void LogGlobalException (string description, Exception e)
        {
            // Guarded so that a failing logger cannot throw out of the exception handlers that
            // call this.
            try
            {
                Logger.Instance.Error (description + ": " + e);
            }
            catch
            {
            }
        }
    }
}
