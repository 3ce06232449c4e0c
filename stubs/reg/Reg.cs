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
        var roots = new[]
        {
            Tuple.Create("HKEY_LOCAL_MACHINE", Registry.LocalMachine), Tuple.Create("HKLM", Registry.LocalMachine),
            Tuple.Create("HKEY_CURRENT_USER", Registry.CurrentUser), Tuple.Create("HKCU", Registry.CurrentUser),
            Tuple.Create("HKEY_CLASSES_ROOT", Registry.ClassesRoot), Tuple.Create("HKCR", Registry.ClassesRoot)
        };
        foreach (var root in roots)
        {
            if (path.StartsWith(root.Item1, StringComparison.OrdinalIgnoreCase))
            {
                // Mono's Process.Start drops each backslash outside quotes: "HKCR\CLSID" arrives as "HKCRCLSID".
                string subKey = path.Substring(root.Item1.Length).TrimStart('\\');
                return create ? root.Item2.CreateSubKey(subKey) : root.Item2.OpenSubKey(subKey);
            }
        }
        throw new ArgumentException("Invalid key name: " + path);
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
