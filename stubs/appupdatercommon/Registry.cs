// Stands in for the maker's common library (appupdatercommon), which no registry serves:
// registry access over Microsoft.Win32.Registry, with only the members that valrorel calls.
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace appupdatercommon.utilities
{
    public static class Registry
    {
        public enum Hive
        {
            LocalMachine,
            HiveCurrentUser
        }

        internal static RegistryKey Root(Hive hive)
        {
            return hive == Hive.LocalMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
        }
    }

    public class RegistryReader
    {
        private readonly Registry.Hive hive;
        private readonly string keyPath;
        private readonly RegistryKey key;

        private RegistryReader(Registry.Hive hive, string keyPath, RegistryKey key)
        {
            this.hive = hive;
            this.keyPath = keyPath;
            this.key = key;
        }

        /// <summary>
        /// Returns null when the key does not exist.
        /// </summary>
        public static RegistryReader Open(Registry.Hive hive, string keyPath)
        {
            RegistryKey key = Registry.Root(hive).OpenSubKey(keyPath);
            return key == null ? null : new RegistryReader(hive, keyPath, key);
        }

        /// <summary>
        /// Returns the value converted to T, or defaultValue when the value does not exist.
        /// </summary>
        public T Read<T>(string name, T defaultValue)
        {
            object value = key.GetValue(name);
            if (value == null)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public List<string> Values
        {
            get { return new List<string>(key.GetValueNames()); }
        }

        public List<string> SubKeys
        {
            get { return new List<string>(key.GetSubKeyNames()); }
        }

        /// <summary>
        /// Opens a writer on the given subkey of this key, or on this key itself when subKey is null.
        /// </summary>
        public RegistryWriter OpenWriterHere(string subKey)
        {
            return RegistryWriter.Open(hive, subKey == null ? keyPath : keyPath + @"\" + subKey);
        }
    }

    public class RegistryWriter
    {
        private readonly RegistryKey key;

        private RegistryWriter(RegistryKey key)
        {
            this.key = key;
        }

        /// <summary>
        /// Opens the key for writing, creating it when it does not exist. Returns null when it can't be opened.
        /// </summary>
        public static RegistryWriter Open(Registry.Hive hive, string keyPath)
        {
            RegistryKey key = Registry.Root(hive).CreateSubKey(keyPath);
            return key == null ? null : new RegistryWriter(key);
        }

        public void Write(string name, object value)
        {
            key.SetValue(name, value);
            key.Flush();
        }

        public void DeleteValue(string name)
        {
            key.DeleteValue(name, false);
            key.Flush();
        }
    }
}
