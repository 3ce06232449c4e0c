// Stands in for Windows' reg.exe, which Mono lacks, for the two commands that valrorel runs:
//   reg import "<file>"                   writes the keys, and the string and dword values, of a .reg
//                                          file into the registry; exits 0, or 1 when it can't.
//   reg query <key> /f "<data>" [flags]    exits 0 when a string value in that key or below it
//                                          equals the data, else 1. The flags are not read.
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

static class Reg
{
    static int Main(string[] args)
    {
        try
        {
            if (args.Length == 2 && args[0] == "import")
            {
                return Import(args[1]);
            }
            if (args.Length >= 4 && args[0] == "query" && args[2] == "/f")
            {
                using (RegistryKey key = Open(args[1], false))
                {
                    return key != null && Holds(key, args[3]) ? 0 : 1;
                }
            }
            Console.Error.WriteLine("ERROR: Invalid syntax.");
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("ERROR: " + e.Message);
        }
        return 1;
    }

    private static int Import(string file)
    {
        string[] lines = File.ReadAllLines(file);
        if (lines.Length == 0 || (lines[0].Trim() != "Windows Registry Editor Version 5.00" && lines[0].Trim() != "REGEDIT4"))
        {
            Console.Error.WriteLine("ERROR: Not a registry file: " + file);
            return 1;
        }
        RegistryKey key = null;
        foreach (string text in lines)
        {
            string line = text.Trim();
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                Close(key);
                key = Open(line.Substring(1, line.Length - 2), true);
            }
            else if (key != null && (line.StartsWith("\"") || line.StartsWith("@=")))
            {
                // "name"="text", "name"=dword:0000000a, or @= for the key's default value.
                int nameEnd = line.StartsWith("@") ? 0 : EndOfString(line, 1);
                string name = nameEnd == 0 ? "" : Unescape(line.Substring(1, nameEnd - 1));
                string data = line.Substring(nameEnd + 2);
                if (data.StartsWith("\""))
                {
                    key.SetValue(name, Unescape(data.Substring(1, EndOfString(data, 1) - 1)));
                }
                else if (data.StartsWith("dword:"))
                {
                    key.SetValue(name, unchecked((int)Convert.ToUInt32(data.Substring(6), 16)), RegistryValueKind.DWord);
                }
                else
                {
                    Console.Error.WriteLine("Skipped, not a string or a dword: " + line);
                }
            }
        }
        Close(key);
        return 0;
    }

    private static void Close(RegistryKey key)
    {
        if (key != null)
        {
            key.Flush();
            key.Close();
        }
    }

    private static RegistryKey Open(string path, bool create)
    {
        int split = path.IndexOf('\\');
        string subKey = split < 0 ? "" : path.Substring(split + 1);
        RegistryKey root;
        switch ((split < 0 ? path : path.Substring(0, split)).ToUpperInvariant())
        {
            case "HKLM":
            case "HKEY_LOCAL_MACHINE":
                root = Registry.LocalMachine;
                break;
            case "HKCU":
            case "HKEY_CURRENT_USER":
                root = Registry.CurrentUser;
                break;
            case "HKCR":
            case "HKEY_CLASSES_ROOT":
                root = Registry.ClassesRoot;
                break;
            default:
                throw new ArgumentException("Invalid key name: " + path);
        }
        return create ? root.CreateSubKey(subKey) : root.OpenSubKey(subKey);
    }

    private static bool Holds(RegistryKey key, string data)
    {
        foreach (string name in key.GetValueNames())
        {
            if (key.GetValueKind(name) == RegistryValueKind.String && data.Equals(key.GetValue(name)))
            {
                return true;
            }
        }
        foreach (string name in key.GetSubKeyNames())
        {
            using (RegistryKey subKey = key.OpenSubKey(name))
            {
                if (subKey != null && Holds(subKey, data))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the index of the quote that ends the string starting at start.
    /// </summary>
    private static int EndOfString(string line, int start)
    {
        for (int i = start; i < line.Length; i++)
        {
            if (line[i] == '\\')
            {
                i++;
            }
            else if (line[i] == '"')
            {
                return i;
            }
        }
        throw new FormatException("A string has no end: " + line);
    }

    private static string Unescape(string text)
    {
        var result = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            result.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
        }
        return result.ToString();
    }
}
