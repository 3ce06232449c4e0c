/*
 * Restores an installation from a backup folder and records failures in the current user's
 * registry. RollBack walks the backup tree depth first. It imports .reg files with reg.exe,
 * removes the paths listed in listOfNewInstalls.txt and deletes .tmp files. Every other file is
 * copied back under the install path, and its backup is deleted only when the SHA-512 of the copy
 * matches. After the walk it re-registers the old toolbar DLL through regsvr32 and deletes the
 * backup folder. Most failures write a reason and the affected path under a numbered failure slot
 * below RollbackRegRoot, and that slot number must be chosen before WriteErrorToRegistry runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using appupdatercommon.utilities;

namespace valrorel
{
    /// <summary>
    /// One instance holds the cancel flag and the failure slot for a rollback run; each RollBack
    /// call clears the flag and picks a fresh slot, so an instance can be reused for another run.
    /// </summary>
    public class RollbackUtility
    {
        /// <summary>
        /// Name of the subkey, under a failure slot, where each failed path is stored as a value
        /// name with its message as the data.
        /// </summary>
        private const string FailedRollbackFiles = "FailedRollbackFiles";
        /// <summary>
        /// Value name for the failure reason in a slot; a later failure in the same run writes to
        /// the same name and replaces the earlier reason.
        /// </summary>
        private const string RollbackFailedReason = "RollbackFailedReason";
        /// <summary>
        /// Optional progress callback, called once per file with the running count and the total
        /// found under the backup folder; when left null, no progress is reported.
        /// </summary>
        public UpdateProgressDelegate Update;
        /// <summary>
        /// Set by Cancel and cleared at the start of RollBack; when the walk sees it set it returns
        /// false at once, without writing a failure record.
        /// </summary>
        private bool rollBackCancelled;
        /// <summary>
        /// Mirrors the Win32 MoveFileEx flag values, so the flags can be combined bitwise; only the
        /// delay-until-reboot flag is passed anywhere in this class.
        /// </summary>
        [Flags]
        private enum MoveFileFlags
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            /// <summary>
            /// With a null destination, this flag asks Windows to delete the file at the next
            /// restart instead of now, which works even for a file that is in use.
            /// </summary>
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
        }
        /// <summary>
        /// SetLastError lets a caller read the Win32 error with Marshal.GetLastWin32Error after a
        /// false return; CharSet.Unicode binds the wide-character entry point.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// current runs from 1 up to total; total counts every file under the backup folder,
        /// including the ones that are imported or deleted rather than copied.
        /// </summary>
        public delegate void UpdateProgressDelegate(int current, int total);
        /// <summary>
        /// Number, as a string, of the registry subkey under RollbackRegRoot that receives this
        /// run's failure records; set at the start of RollBack and also by CleanDbJournal before it
        /// writes an error.
        /// </summary>
        public string nextFailedInstallRegNum;
        /// <summary>
        /// Cached after the first read; while the setting is empty the getter reads it again on
        /// each access.
        /// </summary>
        private static string _installRegRoot = "";
        /// <summary>
        /// HKCU path of the install settings, read once from the setting registry.baseDirectory
        /// through ResourceManager.
        /// </summary>
        public static string InstallRegRoot
        {
            get
            {
                if (string.IsNullOrEmpty(_installRegRoot))
                {
                    _installRegRoot = new ResourceManager().GetSetting("registry.baseDirectory");
                }
                return _installRegRoot;
            }
        }

        /// <summary>
        /// Cached like the install root; built from InstallRegRoot on first use, so it follows
        /// whatever that getter returns then.
        /// </summary>
        private static string _rollbackRegRoot = "";
        /// <summary>
        /// RollbackData subkey of the install root; holds PreviousVersion, InstallVersion,
        /// ShowToolbar, the CleanUp value and the numbered failure slots read or written in this
        /// class.
        /// </summary>
        public static string RollbackRegRoot
        {
            get
            {
                if (string.IsNullOrEmpty(_rollbackRegRoot))
                {
                    _rollbackRegRoot = InstallRegRoot + @"\RollbackData";
                }
                return _rollbackRegRoot;
            }
        }

        /// <summary>
        /// Only sets a flag; a running RollBack stops at its next check, which comes before each
        /// directory and each file, so a file already being restored finishes first.
        /// </summary>
        public void Cancel()
        {
            rollBackCancelled = true;
        }

        /// <summary>
        /// The flag stays set after RollBack returns, until the next RollBack call clears it, so
        /// callers can tell a cancel from a failure afterwards.
        /// </summary>
        public bool WasCancelled()
        {
            return rollBackCancelled;
        }

        /// <summary>
        /// Cleans the journal.
        /// </summary>
        /// <param name="dir">Directory we are looking for the resource.db.journal file.</param>
        /// <returns>True if we can proceed, False if we are having trouble deleting the file.</returns>
        public bool CleanDbJournal(string dir)
        {
            string journalFilePath = dir + @"\resource.db.journal";
            // No journal file means nothing stands in the way, so the caller may proceed.
            if (!File.Exists(journalFilePath))
            {
                return true;
            }

            Logger.Instance.Info("Found resource.db.journal in " + dir);
            try
            {
                File.Delete(journalFilePath);
            }
            catch (IOException exception)
            {
                // A failure slot is picked here because this method can run before RollBack has
                // set nextFailedInstallRegNum.
                nextFailedInstallRegNum = getNextPossibleFailRegNumFunc();
                Program.LogGlobalException(journalFilePath, exception);
                WriteErrorToRegistry(@"Failed to delete journal file: " + journalFilePath + " - IOException",
                                     @"Failed to delete .journal file. - IOException", journalFilePath);
                // False tells the caller the journal file is still on disk.
                return false;
            }
            catch (UnauthorizedAccessException exception)
            {
                nextFailedInstallRegNum = getNextPossibleFailRegNumFunc();
                Program.LogGlobalException(journalFilePath, exception);
                WriteErrorToRegistry(@"Failed to delete temp file: " + journalFilePath + @" - UnauthorizedAccessException",
                                     @"Failed to delete .tmp file. - UnauthorizedAccessException", journalFilePath);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the next failure slot: it lists the subkeys of RollbackRegRoot, takes the highest
        /// number and adds one modulo 100. Example: subkeys 0, 1 and 2 give 3. A missing key, no
        /// subkeys, a non-numeric last entry or any exception gives 0.
        /// </summary>
        private static string getNextPossibleFailRegNumFunc()
        {
            try
            {
                RegistryReader readerAtRollbackRoot = appupdatercommon.utilities.RegistryReader.Open(Registry.Hive.HiveCurrentUser, RollbackRegRoot);
                if (readerAtRollbackRoot == null) return "0";
                List<string> previousRollbacks = readerAtRollbackRoot.SubKeys;
                if (previousRollbacks.Count == 0) return "0";
                // Shorter names sort first, so numbers sort by value: "9" before "10".
                previousRollbacks.Sort((a, b) => a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b));
                // After the length-then-ordinal sort the last entry is the longest name, which for
                // numeric names is the largest value.
                string lastRollbackStr = previousRollbacks[previousRollbacks.Count - 1];
                int lastRollsbackInt;
                if (!int.TryParse(lastRollbackStr, out lastRollsbackInt)) return "0";
                // Keys are numbered 0..99 and wrap, so the 101st failure record reuses key "0".
                // Example: the last subkey "99" gives (99 + 1) % 100 = 0.
                return ((lastRollsbackInt + 1) % 100).ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("Could not parse registry for next rollbackdata location. Returning 0. Exception: " + exc);
                return "0";
            }
        }

        /// <summary>
        /// Performs all the rollback related file system functions.
        /// </summary>
        /// <param name="sourceBaseDir">The directory containing the backup files.</param>
        /// <param name="destBaseDir">The InstPath to rollback to.</param>
        /// <returns>True if rollback is complete, False if errors occured while rolling back.</returns>
        public bool RollBack(string sourceBaseDir, string destBaseDir)
        {
            // Initialize
            rollBackCancelled = false;
            // Once set, each loop exits at its next check and the method ends by writing the
            // failure record.
            bool problem = false;
            int totalFileCount;
            int currentFileCount = 0;
            // Fixes the failure slot for this run before anything can call WriteErrorToRegistry,
            // so every error of the run lands under one subkey.
            nextFailedInstallRegNum = getNextPossibleFailRegNumFunc();

            // A stack makes the walk depth first; 20 is only the starting capacity, not a depth
            // limit.
            var dirStack = new Stack<string>(20);
            //Count files for progress bar
            DirectoryInfo dirInfo;
            // A missing backup folder returns false at once, without writing a failure record.
            if (Directory.Exists(sourceBaseDir))
            {
                dirInfo = new DirectoryInfo(sourceBaseDir);
                // Counts the files in all subdirectories once, up front, so the progress total
                // stays fixed while files are deleted during the walk.
                totalFileCount = dirInfo.GetFiles("*.*", SearchOption.AllDirectories).Length;
            }
            else
            {
                return false;
            }
            dirStack.Push(sourceBaseDir);

            // Stops at the first problem, leaving the rest of the backup folder untouched for a
            // later attempt.
            while (dirStack.Count > 0 && !problem) // Process all subdirectories in the source rollback dir
            {
                // A cancel returns before any failure record is written, unlike a problem, which
                // falls through to the record at the end.
                if (rollBackCancelled)
                {
                    return false;
                }

                string currentDir;
                try
                {
                    currentDir = dirStack.Pop();
                }
                catch (Exception generalException)
                {
                    Program.LogGlobalException("Exception in rollback", generalException);
                    problem = true;
                    break;
                }

                String[] subDirs;
                try
                {
                    // Subdirectories are listed before this directory's files are handled, but
                    // pushed only after all of those files succeed.
                    subDirs = Directory.GetDirectories(currentDir);
                }
                catch (UnauthorizedAccessException e)
                {
                    Program.LogGlobalException("UnauthorizedAccessException in rollback", e);
                    problem = true;
                    break;
                }
                catch (DirectoryNotFoundException e)
                {
                    Program.LogGlobalException("DirectoryNotFoundException in rollback", e);
                    problem = true;
                    break;
                }


                String[] files;
                try
                {
                    files = Directory.GetFiles(currentDir);
                }
                catch (UnauthorizedAccessException e)
                {
                    Program.LogGlobalException("UnauthorizedAccessException in rollback", e);
                    problem = true;
                    break;
                }
                catch (DirectoryNotFoundException e)
                {
                    Program.LogGlobalException("DirectoryNotFoundException in rollback", e);
                    problem = true;
                    break;
                }

                // Each file is sorted into one of four cases by its name: .reg import, new-file
                // list, .tmp deletion, or restore by copy.
                foreach (String filePath in files) // rollback files in the current directory
                {
                    if (rollBackCancelled)
                    {
                        return false;
                    }

                    // The count includes .reg, list and .tmp files, so it stays in step with the
                    // total from GetFiles.
                    currentFileCount++;
                    if (Update != null)
                    {
                        Update.Invoke(currentFileCount, totalFileCount);
                    }

                    // Case-sensitive suffix test: a name ending in .REG does not match and is
                    // copied back like an ordinary file.
                    if (filePath.EndsWith(".reg"))
                    {
                        // On success importRegFromFile has already deleted the .reg file, so it is
                        // not imported a second time on a later run.
                        if (!importRegFromFile(filePath))
                        {
                            Logger.Instance.Error("Reg import failed.");
                            problem = true;
                            break;
                        }
                        continue;
                    }

                    // Matches any name ending in listOfNewInstalls.txt, in any subdirectory of the
                    // backup folder.
                    if (filePath.EndsWith("listOfNewInstalls.txt"))
                    {
                        if (!delNewFiles(filePath))
                        {
                            Logger.Instance.Error("Could not delete new files.");
                            problem = true;
                            break;
                        }
                        continue;
                    }

                    // Temporary files are only deleted, never copied to the install path.
                    if (filePath.EndsWith(".tmp"))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            Program.LogGlobalException(filePath, e);
                            WriteErrorToRegistry(@"Failed to delete temp file: " + filePath + @" - UnauthorizedAccessException",
                                                 @"Failed to delete .tmp file. - UnauthorizedAccessException", filePath);
                            problem = true;
                            break;
                        }
                        catch (IOException e)
                        {
                            Program.LogGlobalException(filePath, e);
                            WriteErrorToRegistry(@"Failed to delete temp file: " + filePath + @" - IOException",
                                                 @"Failed to delete .tmp file. - IOException", filePath);
                            problem = true;
                            break;
                        }
                    }
                    else
                    {
                        // Strips the backup root to get the file's path relative to it, starting
                        // with a backslash. Example: sourceBaseDir C:\bk and file C:\bk\bin\a.dll
                        // give \bin\a.dll, which is restored to destBaseDir followed by
                        // \bin\a.dll.
                        String backupFileShorterPath = filePath.Substring(sourceBaseDir.Length,
                                                                          filePath.Length - sourceBaseDir.Length);
                        // Lower-cased so the next test ignores case; this lower-cased path is used
                        // only for that test.
                        String destDir = Path.GetDirectoryName((destBaseDir + backupFileShorterPath).ToLower()) ?? "";
                        // Substring test: a restore target inside this program's own startup
                        // folder, or any path that contains that folder's path, sends the walk
                        // into the self-repair branch.
                        if (destDir.Contains(Path.GetFullPath(Application.StartupPath).ToLower()))
                        {
                            //We are repairing healer itself, need to launch from temp dir.
                            Logger.Instance.Info(@"Found rollback healer to repair, copying repair utility to temp");
                            // A random folder name under the user's temp path keeps repeated runs
                            // from colliding.
                            string tempStartupPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + @"\repair\");
                            // CopyFiles copies the whole startup folder tree and compares each
                            // file's hash, failing on the first mismatch.
                            if (CopyFiles(Application.StartupPath, tempStartupPath))
                            {
                                Logger.Instance.Info(@"Successfully copied repair utility to Temp, about to run from there.");

                                // Rebuilds the command line from this process's arguments,
                                // skipping index 0, the executable path, and wrapping any argument
                                // that contains a space in quotes.
                                string cmdLine = "";
                                string[] args = Environment.GetCommandLineArgs();
                                for (int argIndex = 1; argIndex < args.Length; argIndex++)
                                {
                                    if (!string.IsNullOrEmpty(cmdLine))
                                    {
                                        cmdLine += " ";
                                    }
                                    string arg = args[argIndex];
                                    if (arg.Contains(" "))
                                    {
                                        arg = "\"" + arg + "\"";
                                    }
                                    cmdLine += arg;
                                }
                                // The relaunched copy gets all original arguments plus these two
                                // switches.
                                cmdLine += " -repairautorun -showDownloadRequired";

                                // StartProcess returns silently if the copied executable is
                                // missing; this process exits in either case.
                                StartProcess(tempStartupPath, @"valrorel.exe", cmdLine);
                                Logger.Instance.Info("Exiting.");
                                // Ends this process with exit code 0, so RollBack never returns
                                // after a successful copy; the backup file that led here is left
                                // in place.
                                Environment.Exit(0);
                            }
                            else
                            {
                                // When the copy fails, problem is set; the hash call below then
                                // reads the file but skips hashing, and the loop breaks right
                                // after it.
                                problem = true;
                            }
                        }

                        // Hash of the backup, taken before the copy so it can be compared with the
                        // restored file.
                        string prevHash = GetSHA512HashFromFile(filePath, ref problem);
                        if(problem)
                        {
                            break;
                        }

                        // Unlike destDir, this keeps the original case of the path.
                        String destPath = Path.GetDirectoryName(destBaseDir + backupFileShorterPath);
                        try
                        {
                            // CreateDirectory also succeeds when the folder already exists, so
                            // this only fills in missing folders.
                            if (destPath != null)
                                Directory.CreateDirectory(destPath);
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            Program.LogGlobalException(@"Create dir " + destPath, e);
                            WriteErrorToRegistry(@"In making sure install directory exists, failed to create directory: "
                                                 + destPath + @" - UnauthorizedAccessException",
                                                 @"In making sure install directory exists, failed to create directory - UnauthorizedAccessException",
                                                 destPath);
                            problem = true;
                            break;
                        }
                        catch (IOException e)
                        {
                            Program.LogGlobalException(@"Create dir " + destPath, e);
                            WriteErrorToRegistry(@"In making sure install directory exists, failed to create directory: " + destPath + @" - IOException",
                                                 @"In making sure install directory exists, failed to create directory - IOException", destPath);
                            problem = true;
                            break;
                        }

                        try
                        {
                            // The third argument true overwrites the installed file if it exists.
                            File.Copy(sourceBaseDir + backupFileShorterPath, destBaseDir + backupFileShorterPath, true);
                        }
                        catch (IOException e)
                        {
                            Program.LogGlobalException(@"File copy " + destBaseDir + backupFileShorterPath, e);
                            WriteErrorToRegistry(@"Could not copy backup to instdir: " + destBaseDir + backupFileShorterPath + @" - IOException",
                                                 @"Could not copy backup to instdir - IOException", destBaseDir + backupFileShorterPath);
                            problem = true;
                            break;
                        }
                        catch (UnauthorizedAccessException e)
                        {
                            Program.LogGlobalException(@"File copy " + destPath, e);
                            WriteErrorToRegistry(@"Could not copy backup to instdir: " + destBaseDir + backupFileShorterPath + @" - UnauthorizedAccessException",
                                                 @"Could not copy backup to instdir - UnauthorizedAccessException", destBaseDir + backupFileShorterPath);
                            problem = true;
                            break;
                        }

                        // Hashing the restored file proves the copy landed intact before the
                        // backup is removed.
                        string newHash = GetSHA512HashFromFile(destBaseDir + backupFileShorterPath, ref problem);
                        if (problem)
                        {
                            break;
                        }

                        // The backup file is deleted only after the hashes match, so a failed run
                        // leaves the unrestored backups for the next attempt.
                        if (prevHash == newHash)
                        {
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (IOException e)
                            {
                                Program.LogGlobalException(@"File delete " + filePath, e);
                                WriteErrorToRegistry(@"Failed to delete backupfile after MD5s match: " + filePath + @" - IOException",
                                                     @"Failed to delete backupfile after MD5s match - IOException", filePath);
                                problem = true;
                                break;
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                Program.LogGlobalException(@"File delete " + filePath, e);
                                WriteErrorToRegistry(@"Failed to delete backupfile after MD5s match: " + filePath + @" - UnauthorizedAccessException",
                                                     @"Failed to delete backupfile after MD5s match - UnauthorizedAccessException", filePath);
                                problem = true;
                                break;
                            }
                        }
                        else
                        {
                            // A mismatch keeps the backup and stops the walk.
                            WriteErrorToRegistry(@"MD5 after rollback does not match: " + filePath, @"MD5 after rollback does not match", filePath);
                            problem = true;
                            break;
                        }
                    }

                }

                // Subdirectories are pushed only after every file here succeeded, so a failure
                // never descends further.
                if (!problem)
                {
                    foreach (String subDir in subDirs)
                    {
                        dirStack.Push(subDir);
                    }
                }
            }

            // The toolbar is installed only after every file and registry import has been
            // restored.
            if (!problem)
            {
                if (!InstallOldToolbar())
                {
                    // Searches the raw command line as text, so any argument containing
                    // -noautolaunch counts.
                    if (Environment.CommandLine.Contains("-noautolaunch"))
                    {
                        //When launched from a RunOnce entry the toolbar host may not be installed yet.
                        //Instead of toolbar installation failure, rollback as much as possible and potentially launch healer again.
                        Logger.Instance.Info(@"Installing toolbar failed from RunOnce. Ignoring this error, but not cleaning up.");
                        try
                        {
                            // Recreating an empty listOfNewInstalls.txt keeps the backup folder
                            // non-empty and in place, so a later run can retry.
                            File.Create(sourceBaseDir + @"\listOfNewInstalls.txt").Dispose();
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.Error("Rollback folder is empty. Toolbar was not installed: " + e);
                        }
                        // Returns true although the toolbar is not installed, and skips deleting
                        // the backup folder.
                        return true;
                    }
                    problem = true;
                }
            }

            // Deleting the backup folder also removes the now-empty subfolders the walk left
            // behind.
            if (!problem) // Clean up temp folder
            {
                try
                {
                    Directory.Delete(sourceBaseDir, true);
                }
                catch (UnauthorizedAccessException e)
                {
                    Program.LogGlobalException(@"Could not clean up backup dir, but rollback succeeded.", e);
                    WriteErrorToRegistry(@"After successful rollback, could not delete tempRollBack directory: " + sourceBaseDir + @" - UnauthorizedAccessException",
                                         @"After successful rollback, could not delete tempRollBack directory - UnauthorizedAccessException", sourceBaseDir);
                    // Records CleanUp = tempRollBack under RollbackRegRoot; the method still
                    // returns true because problem stays false.
                    WriteReg(RollbackRegRoot, @"CleanUp", @"tempRollBack");
                }
                catch (IOException e)
                {
                    Program.LogGlobalException(@"Could not clean up backup dir, but rollback succeeded.", e);
                    WriteErrorToRegistry(@"After successful rollback, could not delete tempRollBack directory: " + sourceBaseDir + @" - IOException",
                                         @"After successful rollback, could not delete tempRollBack directory - IOException", sourceBaseDir);
                    WriteReg(RollbackRegRoot, @"CleanUp", @"tempRollBack");
                }
            }

            if (problem == false)
            {
                return true;
            }

            //In case of any failure...
            // The failure record gets a UTC timestamp plus the versions read from the rollback
            // root, all under the slot chosen at the start of RollBack.
            WriteReg(GetNextFailedRegPath(), @"Timestamp", DateTime.Now.ToUniversalTime().ToString("M/d/yyyy H:m:s"));
            string prevVersion = string.Empty;
            string installVersion = string.Empty;
            // The versions are read from RollbackRegRoot itself, not from the failure slot; if the
            // key is missing, both stay empty strings.
            RegistryReader readerAtRollbackDoneRoot = appupdatercommon.utilities.RegistryReader.Open(Registry.Hive.HiveCurrentUser, RollbackRegRoot);
            if (readerAtRollbackDoneRoot != null)
            {
                prevVersion = readerAtRollbackDoneRoot.Read<string>(@"PreviousVersion", "");
                installVersion = readerAtRollbackDoneRoot.Read<string>(@"InstallVersion", "");
            }
            // Same slot as the timestamp, because nextFailedInstallRegNum does not change during
            // the run.
            WriteReg(GetNextFailedRegPath(), @"PreviousVersion", prevVersion);
            WriteReg(GetNextFailedRegPath(), @"InstallVersion", installVersion);
            return false;
        }

        #region Safety checks

        /// <summary>
        /// Returns the SHA-512 digest turned into a string by ASCII decoding. Bytes of 0x80 and
        /// above all become '?', so two different digests can compare equal. The result is used
        /// only for equality checks.
        /// </summary>
        private string GetSHA512HashFromFile(string fileName, ref bool errSet)
        {
            // Stays empty when reading fails or errSet was already true, so callers must check
            // errSet, not the returned string.
            string hashString = "";
            try
            {
                // The whole file is read into memory before hashing.
                byte[] bytes = File.ReadAllBytes(fileName);
                // If errSet is already true the file is still read, but not hashed, and the empty
                // string comes back.
                if (!errSet)
                {
                    System.Security.Cryptography.SHA512 hashcode;
                    // Major version below 6 uses the managed implementation, later versions the
                    // CSP-based one; both give the same SHA-512 digest for the same bytes.
                    if (Environment.OSVersion.Version.Major < 6) //XP is 5.#, Vista and 7 are 6
                    {
                        hashcode = new System.Security.Cryptography.SHA512Managed();
                    }
                    else
                    {
                        hashcode = new System.Security.Cryptography.SHA512CryptoServiceProvider();
                    }
                    byte[] hash = hashcode.ComputeHash(bytes);
                    ASCIIEncoding encoding = new ASCIIEncoding();
                    hashString = encoding.GetString(hash);
                }
            }
            catch (UnauthorizedAccessException exception)
            {
                Program.LogGlobalException(@"Filestream for " + fileName, exception);
                WriteErrorToRegistry(@"Failed to open file to get MD5: " + fileName + @" - UnauthorizedAccessException",
                                     @"Failed to open file to get MD5. - UnauthorizedAccessException", fileName);
                // errSet is only ever set to true here, never cleared, so one failure stays
                // visible to the caller.
                errSet = true;
            }
            catch (IOException exception)
            {
                Program.LogGlobalException(@"Filestream for " + fileName, exception);
                WriteErrorToRegistry(@"Failed to open file to get MD5: " + fileName + @" - IOException",
                                     @"Failed to open file to get MD5. - IOException", fileName);
                errSet = true;
            }
            return hashString;
        }
        #endregion

        #region RegHelpers
        /// <summary>
        /// Returns true only when every listed path was removed and the list file itself was
        /// deleted.
        /// </summary>
        private bool delNewFiles(string pathOfNewDelFile)
        {
            bool success = true;
            string[] newFilesToDel = null;
            try
            {
                // Each line is taken as a full path to remove; blank lines are skipped below.
                newFilesToDel = File.ReadAllLines(pathOfNewDelFile);
            }
            catch (UnauthorizedAccessException e)
            {
                Program.LogGlobalException(@"Read " + pathOfNewDelFile, e);
                WriteErrorToRegistry(@"Failed to read listOfNewInstalls.txt - UnauthorizedAccessException",
                                     @"Failed to read listOfNewInstalls.txt - UnauthorizedAccessException",
                                     "listOfNewInstalls.txt");
                success = false;
            }
            catch (IOException e)
            {
                Program.LogGlobalException(@"Read " + pathOfNewDelFile, e);
                WriteErrorToRegistry(@"Failed to read listOfNewInstalls.txt - IOException",
                                     @"Failed to read listOfNewInstalls.txt - IOException", @"listOfNewInstalls.txt");
                success = false;
            }

            if (success)
            {
                // Only reached when the read succeeded, so newFilesToDel is not null here.
                foreach (string newFilePath in newFilesToDel)
                {
                    if (!string.IsNullOrEmpty(newFilePath))
                    {
                        string fullPath = newFilePath;
                        // A path is tried as a folder first, then as a file; a path that is
                        // neither is skipped without error, so already-removed entries pass on a
                        // retry.
                        if (Directory.Exists(fullPath))
                        {
                            try
                            {
                                // The recursive delete removes the folder and everything in it.
                                Directory.Delete(fullPath, true);
                            }
                            catch (UnauthorizedAccessException e)
                            {
                                Program.LogGlobalException(@"Delete " + fullPath, e);
                                WriteErrorToRegistry(@"Failed to delete new directory: " + fullPath + @" - UnauthorizedAccessException",
                                                     @"Failed to delete new directory - UnauthorizedAccessException", fullPath);
                                success = false;
                                break;
                            }
                            catch (IOException e)
                            {
                                Program.LogGlobalException(@"Delete " + fullPath, e);
                                WriteErrorToRegistry(@"Failed to delete new directory: " + fullPath + @" - IOException",
                                                     @"Failed to delete new directory - IOException", fullPath);
                                success = false;
                                break;
                            }
                        }

                        if (File.Exists(fullPath))
                        {
                            string fileName = Path.GetFileName(fullPath);
                            // DLLs named with the fixed toolbar prefix are unregistered through
                            // regsvr32 and queued for deletion at restart instead of being deleted
                            // now.
                            if (!string.IsNullOrEmpty(fileName) && fileName.StartsWith("MeldanixToolbar")
                                && fileName.EndsWith(".dll"))
                            {
                                if (UninstallToolbar(fullPath))
                                {
                                    Logger.Instance.Info(@"Successfully uninstalled toolbar " + fullPath);
                                }
                                else
                                {
                                    success = false;
                                    break;
                                }
                                // Delete toolbar after a reboot
                                MoveFileEx(fullPath, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT);
                            }
                            else
                            {
                                try
                                {
                                    File.Delete(fullPath);
                                }
                                catch (UnauthorizedAccessException e)
                                {
                                    Program.LogGlobalException(@"Delete " + fullPath, e);
                                    WriteErrorToRegistry(@"Failed to delete new file: " + fullPath + @" - UnauthorizedAccessException",
                                                         @"Failed to delete new file - UnauthorizedAccessException", fullPath);
                                    success = false;
                                    break;
                                }
                                catch (IOException e)
                                {
                                    Program.LogGlobalException(@"Delete " + fullPath, e);
                                    WriteErrorToRegistry(@"Failed to delete new file: " + fullPath + @" - IOException",
                                                         @"Failed to delete new file - IOException", fullPath);
                                    success = false;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // On any failure the list file is kept, so the whole list is processed again next
            // time; entries already removed no longer exist and are skipped.
            if (success == false)
            {
                return false;
            }

            try
            {
                File.Delete(pathOfNewDelFile);
            }
            catch (UnauthorizedAccessException e)
            {
                Program.LogGlobalException(@"Delete " + pathOfNewDelFile, e);
                WriteErrorToRegistry(@"Failed to delete listOfNewInstalls.txt after successfull removals - UnauthorizedAccessException",
                                     @"Failed to delete listOfNewInstalls.txt after successfull removals - UnauthorizedAccessException",
                                     "listOfNewInstalls.txt");
                success = false;
            }
            catch (IOException e)
            {
                Program.LogGlobalException(@"Delete " + pathOfNewDelFile, e);
                WriteErrorToRegistry(@"Failed to delete listOfNewInstalls.txt after successfull removals - IOException",
                                     @"Failed to delete listOfNewInstalls.txt after successfull removals - IOException",
                                     "listOfNewInstalls.txt");
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Returns true on success. The .reg file is deleted only after reg.exe exits with 0.
        /// </summary>
        private bool importRegFromFile(string regFilePath)
        {
            bool success = true;
            // Quotes the path so a path with spaces reaches reg.exe as one argument.
            string importSwitch = "import \"" + regFilePath + "\"";
            ProcessStartInfo startInfo = new ProcessStartInfo("reg.exe", importSwitch);
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            startInfo.UseShellExecute = false;

            // An exception thrown by Process.Start is not caught in this method and propagates to
            // the caller.
            var newProc = Process.Start(startInfo);
            if (newProc != null)
            {
                // Blocks until reg.exe exits, with no timeout.
                newProc.WaitForExit();
                // reg.exe returns exit code 0 when the import succeeded.
                if (newProc.ExitCode == 0)
                {
                    try
                    {
                        File.Delete(regFilePath);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Program.LogGlobalException(@"Delete " + regFilePath, e);
                        WriteErrorToRegistry(@"Failed to delete .reg: " + regFilePath + @" - UnauthorizedAccessException",
                                             @"Failed to delete .reg file after successful import - UnauthorizedAccessException",
                                             regFilePath);
                        success = false;
                    }
                    catch (IOException e)
                    {
                        Program.LogGlobalException(@"Delete " + regFilePath, e);
                        WriteErrorToRegistry(@"Failed to delete .reg: " + regFilePath + @" - IOException",
                                             @"Failed to delete .reg file after successful import - IOException",
                                             regFilePath);
                        success = false;
                    }
                }
                else
                {
                    Logger.Instance.Error("Registry import failed with exit code " + newProc.ExitCode);

                    WriteErrorToRegistry(@"Failed to import .reg: " + regFilePath + @" Exit code: " + newProc.ExitCode,
                                            "Failed to import .reg file.", regFilePath);
                    success = false;
                }
            }
            else
            {
                WriteErrorToRegistry("Failed to launch reg.exe", "Failed to launch reg.exe", "reg.exe");
                success = false;
            }
            return success;
        }
        #endregion

        #region RunProcHelpers
        /// <summary>
        /// Launches dir\exe with the given arguments and dir as the working directory, without
        /// waiting; if the file is missing it only logs and returns.
        /// </summary>
        public static void StartProcess(string dir, string exe, string command)
        {
            Logger.Instance.Info("Attempting to launch " + dir + @"\" + exe);
            if (!File.Exists(dir + @"\" + exe)) return;

            ProcessStartInfo start = new ProcessStartInfo(dir + @"\" + exe, command);
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;

            start.WindowStyle = ProcessWindowStyle.Normal;
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;

            Logger.Instance.Info("Starting process: " + exe + " in  directory " + dir + " with command: " + command);
            // The returned Process object is discarded, so the caller cannot wait for the child or
            // read its exit code.
            Process.Start(start);
        }

        /// <summary>
        /// Runs exe hidden, waits for it and returns its exit code; -1 is returned for a failed
        /// start or any exception, and callers treat every nonzero code as failure.
        /// </summary>
        public static int ExecuteProces(string exe, string command)
        {
            try
            {
                ProcessStartInfo start = new ProcessStartInfo(exe, command);
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;

                start.WindowStyle = ProcessWindowStyle.Hidden;
                start.UseShellExecute = false;
                start.CreateNoWindow = true;

                Logger.Instance.Info("Starting process: " + exe + " with command: " + command);
                var newProc = Process.Start(start);
                if (newProc == null)
                {
                    return -1;
                }
                newProc.WaitForExit();
                return newProc.ExitCode;
            }
            catch (Exception exception)
            {
                Program.LogGlobalException("Executing " + exe + " with command " + command + "threw an exception:", exception);
            }
            return -1;
        }

        #endregion

        #region Toolbar
        /// <summary>
        /// Writes one value under an HKCU key through RegistryWriter; if the writer cannot be
        /// opened it logs and returns without throwing.
        /// </summary>
        internal static void WriteReg(string key, string valueName, object value)
        {
            RegistryWriter writer = appupdatercommon.utilities.RegistryWriter.Open(Registry.Hive.HiveCurrentUser, key);
            if (writer == null)
            {
                Logger.Instance.Error("Registry write failed for: " + key + ", " + valueName);
                return;
            }
            writer.Write(valueName, value);

        }

        /// <summary>
        /// Registers the DLL with regsvr32 /s. When enable is true, a second call with /n /i passes
        /// a command string to the DLL's DllInstall export without registering again. Only the
        /// first call decides the result; a failing second call is only logged.
        /// </summary>
        private bool InstallToolbar(string fullPath, bool enable)
        {
            // Run regsvr32 install
            int ret = ExecuteProces(Environment.SystemDirectory + "\\regsvr32.exe", "/s \"" + fullPath + "\"");
            Logger.Instance.Info("Return code: " + ret);
            if (ret != 0)
            {
                WriteErrorToRegistry("After successful rollback, could not install the old toolbar.",
                                     "After successful rollback, could not install the old toolbar.", fullPath);
                return false;
            }

            if (!enable)
            {
                return true;
            }

            ret = ExecuteProces(Environment.SystemDirectory + "\\regsvr32.exe",
                                     "/s /n /i:\"-c show\" \"" + fullPath + "\"");
            if (ret != 0)
            {
                Logger.Instance.Error("Could not re-enable the toolbar.");
            }

            return true;
        }

        /// <summary>
        /// A DLL not found in the registry counts as already uninstalled, so nothing is run;
        /// otherwise regsvr32 /u runs and only exit code 0 counts as success.
        /// </summary>
        protected bool UninstallToolbar(string fullPath)
        {
            if (!IsToolbarInstalled(fullPath))
            {
                return true;
            }

            // Run regsvr32 uninstall
            int ret = ExecuteProces(Environment.SystemDirectory + "\\regsvr32.exe", "/s /u \"" + fullPath + "\"");
            Logger.Instance.Info("Return code: " + ret);
            if (ret != 0)
            {
                WriteErrorToRegistry(@"Failed uninstall toolbar: " + fullPath, @"Failed to uninstall toolbar.", fullPath);
            }
            return ret == 0;
        }

        /// <summary>
        /// reg query searches HKCR\CLSID and its subkeys for REG_SZ data containing the DLL path,
        /// matching case; exit code 0 is taken as a match, so any other code, including -1 from a
        /// failed start, counts as not installed.
        /// </summary>
        private static bool IsToolbarInstalled(string toolbarFullPath)
        {
            string searchParam = "query HKCR\\CLSID /f \"" + toolbarFullPath + "\" /d /c /t REG_SZ /s /v";
            int ret = ExecuteProces("reg.exe", searchParam);
            Logger.Instance.Info(@"Is toolbar installed returned " + ret + @" for: " + toolbarFullPath);
            return ret == 0;
        }

        /// <summary>
        /// Reads ToolbarDll and ProgRoot from InstallRegRoot and joins them with no separator, so
        /// ProgRoot is expected to end in a backslash. Returns false only when registration fails;
        /// no configured toolbar, or one already registered, returns true.
        /// </summary>
        private bool InstallOldToolbar()
        {
            // A missing key, like missing values, leaves nothing to install.
            RegistryReader readerAtRoot = RegistryReader.Open(Registry.Hive.HiveCurrentUser, InstallRegRoot);

            //Get toolbar
            string toolbarFileName = readerAtRoot?.Read<string>("ToolbarDll", null);
            string progRoot = readerAtRoot?.Read<string>("ProgRoot", null);
            Logger.Instance.Info("Installing toolbar located at: " + progRoot + toolbarFileName);

            if (!string.IsNullOrEmpty(toolbarFileName) && !string.IsNullOrEmpty(progRoot)) //Install the toolbar then
            {
                // A ShowToolbar value of 1 also runs the show step in InstallToolbar; any other
                // value, or a missing one, only registers.
                int showToolbar = readerAtRoot.Read<int>("ShowToolbar", 0);

                if (IsToolbarInstalled(progRoot + toolbarFileName))
                {
                    Logger.Instance.Info(@"Toolbar is already installed. Not re-installing");
                }
                else if (InstallToolbar(progRoot + toolbarFileName, (showToolbar == 1)))
                {
                    Logger.Instance.Info("Installed toolbar: " + progRoot + toolbarFileName);
                }
                else
                {
                    Logger.Instance.Info(@"Toolbar " + toolbarFileName + @" could not install using path: " + progRoot + toolbarFileName);
                    return false;
                }
                // Runs after both the already-registered and the freshly installed cases, but
                // never after a failed install.
                DeleteShowToolbarRegistrySetting();
            }
            else
            {
                Logger.Instance.Info(@"Did not find a toolbar to install.");
            }

            return true;
        }

        /// <summary>
        /// Deletes the ShowToolbar value under RollbackRegRoot if it is there; a missing key or
        /// value leaves the registry as is, and any exception is logged and swallowed.
        /// </summary>
        private static void DeleteShowToolbarRegistrySetting()
        {
            try
            {
                RegistryReader readerAtRollbackDone = appupdatercommon.utilities.RegistryReader.Open(Registry.Hive.HiveCurrentUser, RollbackRegRoot);
                if (readerAtRollbackDone == null
                || !readerAtRollbackDone.Values.Contains("ShowToolbar"))
                {
                    return;
                }

                RegistryWriter writerAtRollbackDone = readerAtRollbackDone.OpenWriterHere(null);
                if (writerAtRollbackDone == null) return;
                writerAtRollbackDone.DeleteValue("ShowToolbar");
                Logger.Instance.Info("Deleted show toolbar flag in registry.");
            }
            catch (Exception e)
            {
                Program.LogGlobalException("CleanUp Exception",e);
            }
        }
        #endregion

        #region FileSystem

        /// <summary>
        /// Recursively copies a folder tree: subfolders first, then the folder's own files,
        /// comparing the SHA-512 of each source and copy. It returns false at the first failure and
        /// leaves whatever was already copied in place.
        /// </summary>
        private bool CopyFiles(string fromPath, string toPath)
        {
            String[] subDirs = Directory.GetDirectories(fromPath);
            String[] files = Directory.GetFiles(fromPath);
            bool problem = false;
            foreach (String subDir in subDirs)
            {
                // Each subfolder's own path is turned into a path relative to fromPath and
                // appended to toPath.
                if (!CopyFiles(subDir, toPath + "\\" + subDir.Replace(fromPath, "")))
                {
                    return false;
                }
            }
            try
            {
                // Runs after the recursion; CreateDirectory creates missing parent folders too, so
                // the subfolder copies above never depend on this step.
                Directory.CreateDirectory(toPath);
            }
            catch (UnauthorizedAccessException e )
            {
                Program.LogGlobalException(@"Create dir " + toPath, e);
                WriteErrorToRegistry(@"In making sure install directory exists, failed to create directory: " + toPath + @" - UnauthorizedAccessException",
                                     @"In making sure install directory exists, failed to create directory - UnauthorizedAccessException",
                                     toPath);
                return false;
            }
            catch (IOException e)
            {
                Program.LogGlobalException(@"Create dir " + toPath, e);
                WriteErrorToRegistry(@"In making sure install directory exists, failed to create directory: " + toPath  + @" - IOException",
                                     @"In making sure install directory exists, failed to create directory - IOException",
                                     toPath);
                return false;
            }
            foreach (String filePath in files)
            {
                string prevHash = GetSHA512HashFromFile(filePath, ref problem);
                if (problem)
                    return false;

                // Relative path of the file, starting with a backslash, which is appended to
                // toPath to get the target.
                String backupFileShorterPath = filePath.Substring(fromPath.Length, (filePath.Length - fromPath.Length));

                try
                {
                    File.Copy(filePath, (toPath + backupFileShorterPath), true);
                }
                catch (IOException e)
                {
                    Program.LogGlobalException(@"File copy " + toPath + backupFileShorterPath, e);
                    WriteErrorToRegistry(@"Could not copy backup to instdir: " + toPath + backupFileShorterPath + @" - IOException",
                                         @"Could not copy backup to instdir - IOException", toPath + backupFileShorterPath);
                    return false;
                }

                string newHash = GetSHA512HashFromFile((toPath + backupFileShorterPath), ref problem);
                if (problem)
                    return false;

                // A mismatch stops the copy at this file.
                if (newHash != prevHash)
                {
                    WriteErrorToRegistry(@"MD5 after copy to temp does not match: " + filePath,
                                         @"MD5 after copy to temp does not match", filePath);
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region SupportLogHelpers
        /// <summary>
        /// Example: slot 3 gives RollbackRegRoot followed by \3.
        /// </summary>
        private string GetNextFailedRegPath()
        {
            return RollbackRegRoot + @"\" + nextFailedInstallRegNum;
        }

        /// <summary>
        /// For slot 3 this is the slot path followed by \FailedRollbackFiles.
        /// </summary>
        private string GetFailedRollbackRegPath()
        {
            return GetNextFailedRegPath() + @"\" + FailedRollbackFiles;
        }

        /// <summary>
        /// Each call replaces the slot's single reason value, so only the last reason of a run
        /// remains, while each file path adds or replaces its own value under FailedRollbackFiles.
        /// </summary>
        private void WriteErrorToRegistry(string rollbackFailedReason, string fileMessage, string file)
        {
            WriteReg(GetNextFailedRegPath(), RollbackFailedReason, rollbackFailedReason);
            WriteReg(GetFailedRollbackRegPath(), file, fileMessage);
        }
        #endregion
    }

    /// <summary>
    /// The explicit values fix each state's integer, so a state stored or compared as a number
    /// keeps its meaning if members are reordered.
    /// </summary>
    enum ApplicationState
    {
        RollbackRequired = 0,
        RollbackInProgress = 1,
        RebootRequired = 2,
        DownloadRequired = 3,
        DownloadInProgress = 4,
        RepairCancelled = 5,
        DownloadCancelled = 6,
        Error = 7
    }
}
