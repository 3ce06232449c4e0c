/*
 * Provides one process-wide logger, named valrorel at Info level, writing into a Logs folder under
 * the roaming application-data folder.
 */
using System;
using appupdatercommon.helpers;

namespace valrorel
{
    public class Logger : appupdatercommon.helpers.Logger
    {
        private static volatile Logger instance;
        private static readonly object syncRoot = new object ();

        public static Logger Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets later calls skip the lock once
                // the instance exists, and the second check inside the lock stops two racing
                // threads from both constructing it.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new Logger ("valrorel", ErrorLevel.Info);
                    }
                }

                return instance;
            }
        }

        private Logger (string name, ErrorLevel logLevel)
            : base (name, LogFolder, logLevel, true)
        {
        }

        private static string LogFolder
        {
            get
            {
                return String.Format ("{0}\\MelvaTo\\Installer\\Logs\\", Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData));
            }
        }
    }
}
