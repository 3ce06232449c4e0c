using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace valrorel.tests
{
    /// <summary>
    /// The launcher stand-in signed with signcode by a test certificate that Mono trusts while it lives: the test root
    /// in the machine stores Trust and CA, with a CRL of that root, and the signer in the machine store that the tool
    /// checks. Dispose takes all of it out of the stores again.
    /// </summary>
    public sealed class SignedLauncher : IDisposable
    {
        private const string SignerStore = "PelviMex, Inc.";
        private static readonly string Stores = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), ".mono/certs");
        private static readonly string[] StoreDirs = { "Trust", "CA", SignerStore };
        private readonly string dir = Path.Combine(Path.GetTempPath(), "valrorel-tests", "signing");
        private readonly string[] newStoreDirs;
        private readonly string[] addedFiles;

        public readonly byte[] Bytes;

        public SignedLauncher()
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
            Directory.CreateDirectory(dir);
            Exec("makecert", "-r -n \"CN=Valrorel Test Root\" -sv root.pvk root.cer");
            Exec("makecert", "-n \"CN=Valrorel Test Signer\" -ic root.cer -iv root.pvk -eku 1.3.6.1.5.5.7.3.3 -sv signer.pvk signer.cer");
            Exec("cert2spc", "signer.cer signer.spc");
            File.Copy(Sandbox.Launcher, Path.Combine(dir, "aulauncher.exe"));
            Exec("signcode", "-spc signer.spc -v signer.pvk -a sha1 aulauncher.exe");
            Bytes = File.ReadAllBytes(Path.Combine(dir, "aulauncher.exe"));

            Exec("openssl", "rsa -inform PVK -in root.pvk -passin pass: -out root.key");
            Exec("openssl", "x509 -inform DER -in root.cer -out root.pem");
            File.WriteAllText(Path.Combine(dir, "index.txt"), "");
            File.WriteAllText(Path.Combine(dir, "ca.cnf"), "[ca]\ndefault_ca=root\n[root]\ndatabase=index.txt\ndefault_md=sha256\ndefault_crl_days=30\n");
            Exec("openssl", "ca -config ca.cnf -gencrl -keyfile root.key -cert root.pem -out root.crl.pem");
            Exec("openssl", "crl -in root.crl.pem -outform DER -out root.crl");

            newStoreDirs = StoreDirs.Where(name => !Directory.Exists(Path.Combine(Stores, name))).ToArray();
            string[] before = StoreFiles();
            Exec("certmgr", "-add -c -m Trust root.cer");
            Exec("certmgr", "-add -c -m CA root.cer");
            Exec("certmgr", "-add -crl -m CA root.crl");
            // certmgr knows only the standard stores.
            using (var store = new X509Store(SignerStore, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(Path.Combine(dir, "signer.cer")));
            }
            addedFiles = StoreFiles().Except(before).ToArray();
        }

        private static string[] StoreFiles()
        {
            return StoreDirs.Select(name => Path.Combine(Stores, name)).Where(Directory.Exists).SelectMany(Directory.GetFiles).ToArray();
        }

        private void Exec(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, program + " " + arguments + ": " + output);
            }
        }

        public void Dispose()
        {
            foreach (string file in addedFiles)
            {
                File.Delete(file);
            }
            foreach (string name in newStoreDirs)
            {
                Directory.Delete(Path.Combine(Stores, name), true);
            }
        }
    }
}
