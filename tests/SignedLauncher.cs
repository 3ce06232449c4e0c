using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace valrorel.tests
{
    /// <summary>
    /// The launcher stand-in as the download server stand-in (stubs/server/serve.sh) signs and serves it, with Mono
    /// trusting its test certificate while the script runs. Dispose ends the script, which takes all of it out of the
    /// stores again.
    /// </summary>
    public sealed class SignedLauncher : IDisposable
    {
        private readonly Process server;

        public readonly byte[] Bytes;

        public SignedLauncher()
        {
            // The script serves until its command, cat, reads the end of its input.
            var start = new ProcessStartInfo("bash", "\"" + Path.Combine(Sandbox.RepoRoot, "stubs/server/serve.sh") + "\" cat")
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            server = Process.Start(start);
            using (var client = new WebClient())
            {
                while (Bytes == null)
                {
                    try
                    {
                        Bytes = client.DownloadData("http://127.0.0.1:8080/aulauncher.exe");
                    }
                    catch (WebException) when (!server.HasExited)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
        }

        public void Dispose()
        {
            server.StandardInput.Close();
            server.WaitForExit();
        }
    }
}
