// Stands in for the product's other programs (uaclauncher.exe, applauncher.exe, aulauncher.exe),
// copied under their names: appends its own file name and its arguments to launched.txt in its
// own folder, and exits 0.
using System;
using System.IO;
using System.Reflection;

static class Launcher
{
    static int Main(string[] args)
    {
        string self = Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.Combine(Path.GetDirectoryName(self), "launched.txt"),
                           Path.GetFileName(self) + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
