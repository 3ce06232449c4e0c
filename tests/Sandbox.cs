using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace valrorel.tests
{
    /// <summary>
    /// One test's world: the registry (HOME and MONO_REGISTRY_PATH, set by test.sh for the whole run) cleared of
    /// the tool's keys, an empty backup folder, and an install folder holding the launcher stand-ins, recorded as
    /// ProgRoot. Runs the built tool as a user starts it.
    /// </summary>
    public class Sandbox
    {
        public const string BaseKey = @"SOFTWARE\MelvaTo\PCDr";
        public const string RollbackKey = BaseKey + @"\RollbackData";
        public const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        public static readonly string RepoRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath), "../../../.."));
        public static readonly string ToolDir = Path.Combine(RepoRoot, "src/bin/Debug/net48");
        public static readonly string Launcher = Path.Combine(RepoRoot, "stubs/launcher/bin/Debug/net48/launcher.exe");
        public static readonly string BackupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PCDr/tempRollBack");
        private static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelvaTo/Installer/Logs/valrorel.log");

        /// <summary>
        /// Where the tool downloads aulauncher.exe, and where that launcher records its start.
        /// </summary>
        public static readonly string TempDir = Path.GetTempPath();

        public readonly string Root = Path.Combine(TempDir, "valrorel-tests", Guid.NewGuid().ToString("N"));
        public readonly string Install;

        public Sandbox()
        {
            Assert.NotNull(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
            Install = Path.Combine(Root, "install") + "/";
            Directory.CreateDirectory(Install);
            foreach (string exe in new[] { "uaclauncher.exe", "applauncher.exe" })
            {
                File.Copy(Launcher, Install + exe);
            }
            if (Directory.Exists(BackupDir))
            {
                Directory.Delete(BackupDir, true);
            }
            File.Delete(LogFile);
            File.Delete(TempDir + "aulauncher.exe");
            File.Delete(TempDir + "launched.txt");
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\MelvaTo", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\MelvaTo", false);
            Registry.LocalMachine.DeleteSubKeyTree(RunOnceKey, false);
            // The root is given as /./<folder>/: the tool restores under its first three characters.
            SetValue(Registry.LocalMachine, BaseKey, "ProgRoot", "/." + Install);
        }

        public static void SetValue(RegistryKey hive, string key, string name, object value)
        {
            using (RegistryKey opened = hive.CreateSubKey(key))
            {
                opened.SetValue(name, value);
                opened.Flush();
            }
        }

        /// <summary>
        /// Reads a value as it is now on disk, or null when there is none.
        /// </summary>
        public static object GetValue(RegistryKey hive, string key, string name)
        {
            using (RegistryKey opened = hive.OpenSubKey(key))
            {
                return opened == null ? null : opened.GetValue(name);
            }
        }

        /// <summary>
        /// Where the backup of a file stands: the tool restores it to its path in the backup folder, taken from the root.
        /// </summary>
        public static string BackupOf(string restoredPath)
        {
            return Path.Combine(BackupDir, restoredPath.TrimStart('/'));
        }

        /// <summary>
        /// Writes the backup of a file.
        /// </summary>
        public static void Backup(string restoredPath, string content)
        {
            string path = BackupOf(restoredPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        /// <summary>
        /// The starts of launcher stand-ins in the install folder, one line each, once there is one.
        /// </summary>
        public string Launched
        {
            get { return WaitForFile(Install + "launched.txt"); }
        }

        /// <summary>
        /// Returns the file's text once it has some: programs that the tool starts go on after it exits.
        /// </summary>
        public static string WaitForFile(string path)
        {
            for (int i = 0; i < 100 && !(File.Exists(path) && new FileInfo(path).Length > 0); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static string Log
        {
            get { return File.ReadAllText(LogFile); }
        }

        /// <summary>
        /// Runs a program under Mono as the start command does, with the driver's steps if it is the driver, checks
        /// that it exits 0 unless told not to, and returns what it wrote.
        /// </summary>
        public static string Run(string exe, string arguments, string clicks = "", bool checkExitCode = true)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs/reg/bin/Debug/net48") + ":" + start.EnvironmentVariables["PATH"];
            start.EnvironmentVariables["VALROREL_CLICKS"] = clicks;
            using (Process process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    Assert.Fail(exe + " did not exit: " + output.Result);
                }
                Assert.True(!checkExitCode || process.ExitCode == 0, exe + " exited with " + process.ExitCode + ": " + output.Result);
                return output.Result;
            }
        }

        public string RunTool(string arguments)
        {
            return Run(Path.Combine(ToolDir, "valrorel.exe"), arguments);
        }

        /// <summary>
        /// This sandbox's copy of the built tool, with the test driver beside it, made at the first call.
        /// </summary>
        public string CopyTool()
        {
            string tool = Path.Combine(Root, "tool");
            if (!Directory.Exists(tool))
            {
                Directory.CreateDirectory(tool);
                foreach (string file in Directory.GetFiles(ToolDir))
                {
                    File.Copy(file, Path.Combine(tool, Path.GetFileName(file)));
                }
                File.Copy(Path.Combine(RepoRoot, "tests/driver/bin/Debug/net48/driver.exe"), Path.Combine(tool, "driver.exe"));
            }
            return tool;
        }

        /// <summary>
        /// Sets a setting in the tool's copy, or removes it when the value is null.
        /// </summary>
        public void SetSetting(string name, string value)
        {
            string file = Path.Combine(CopyTool(), "settings_valrorel.xml");
            XDocument settings = XDocument.Load(file);
            XElement setting = settings.Root.Elements().Single(element => (string)element.Attribute("name") == name);
            if (value == null)
            {
                setting.Remove();
            }
            else
            {
                setting.Value = value;
            }
            settings.Save(file);
        }

        /// <summary>
        /// Runs the tool with the arguments through the driver, which clicks as the steps say ("State=Yes,..."), and
        /// returns the views it saw before each click.
        /// </summary>
        public string[] Click(string arguments, string steps)
        {
            return Run(Path.Combine(CopyTool(), "driver.exe"), arguments, steps).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
