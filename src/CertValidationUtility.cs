/*
 * Decides whether a signed file's signing certificate is acceptable. IsSigned takes the
 * certificate from the file's signature and a timestamp from WinCrypt, and checks the chain and
 * the timestamp window with VerifyCert. Only then does it require an equal certificate to be
 * present in a named local-machine store, where that copy is chain-checked again without a
 * timestamp. Each failure, including a CryptographicException, is logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using appupdatercommon.helpers;

namespace valrorel
{
    internal class CertValidationUtility
    {
        /// <summary>
        /// This is the store we will be verifying certs in.
        /// </summary>
        private const string CertStoreName = "PelviMex, Inc.";

        /// <summary>
        /// LocalMachine is the machine-wide store location, so the lookup sees the same
        /// certificates under every user account.
        /// </summary>
        private const StoreLocation CertStoreLocation = StoreLocation.LocalMachine;

        /// <summary>
        /// Copies every certificate from the named store into a new list. If the store is absent or
        /// cannot be opened, the CryptographicException is logged and an empty list is returned, so
        /// a missing store reads as no match.
        /// </summary>
        private static List<X509Certificate2> LoadCertificatesFromStore(string store, StoreLocation location)
        {
            var certificates = new List<X509Certificate2>();

            var certStore = new X509Store(store, location);

            try
            {
                // OpenExistingOnly makes Open fail rather than create the store when it does not
                // exist.
                certStore.Open(OpenFlags.OpenExistingOnly);

                foreach (X509Certificate2 cert in certStore.Certificates)
                {
                    certificates.Add(cert);
                }
            }
            catch (CryptographicException e)
            {
                Program.LogGlobalException(@"Crypto exception in LoadCertificatesFromStore", e);
                return certificates;
            }
            finally
            {
                // Runs on both the normal and the exception path, so the store is closed before
                // either return.
                certStore.Close();
            }
            return certificates;
        }

        /// <summary>
        /// Loads the whole store on every call and scans it linearly. A stored certificate counts
        /// only if it is Equal to the one given and also passes VerifyCert with no timestamp;
        /// otherwise the serial number is logged as an error and false is returned.
        /// </summary>
        private static bool FindCertificateInStore(X509Certificate2 match)
        {
            var certificates = LoadCertificatesFromStore(CertStoreName, CertStoreLocation);

            foreach (var x509Certificate2 in certificates)
            {
                if (x509Certificate2.Equals(match))
                {
                    Logger.Instance.Info("Found certificate in store");

                    // DateTime.MinValue tells VerifyCert to skip the timestamp window and rely on
                    // the chain result alone.
                    if (VerifyCert(x509Certificate2, DateTime.MinValue))
                    {
                        Logger.Instance.Info("Verified certificate.");
                        return true;
                    }
                }
            }

            Logger.Instance.Error("Could not verify certificate: " + match.SerialNumber);
            return false;
        }

        /// <summary>
        /// This method takes a file name and parses out the signing certificate to see if it is signed and valid and
        /// from a valid authority.
        /// </summary>
        /// <param name="filename">The file name of the file to validate the signature of.</param>
        /// <returns></returns>
        public static bool IsSigned(string filename)
        {
            // Extracting the certificate, reading the timestamp and building chains can throw
            // CryptographicException; each of these ends as a logged false, while other exception
            // types propagate.
            try
            {
                X509Certificate cert = X509Certificate.CreateFromSignedFile(filename);

                // The timestamp is compared in UTC against the certificate's validity period in
                // VerifyCert. If it is DateTime.MinValue, that period check is skipped.
                var timeStampUTC = WinCrypt.GetTimestamp(filename);
                if (VerifyCert(new X509Certificate2(cert), timeStampUTC))
                {
                    // A chain that builds is not enough on its own: the result also depends on
                    // finding the same certificate in the configured store.
                    return FindCertificateInStore(new X509Certificate2(cert));
                }
                Logger.Instance.Error("Certificate on file " + filename + " is not valid");
                return false;
            }
            catch (CryptographicException e)
            {
                Program.LogGlobalException("Exception in signature validation", e);
                return false;
            }
        }

        /// <summary>
        ///     Verify the public signing key is from a trusted authority.
        /// </summary>
        /// <param name="cert">the signing certificate to check</param>
        /// <returns>true if certificate is trusted, false otherwise</returns>
        private static bool VerifyCert(X509Certificate2 cert, DateTime timestampUTC)
        {
            // Builds a chain at the current time and checks revocation online for every element
            // except the root, allowing up to one minute for network retrieval. Expiry is ignored
            // here, so an expired signing certificate can still pass the chain step, and its
            // validity period is judged against the timestamp instead.
            var chain = X509Chain.Create();

            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online; // We want CA validation!
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot; // We want to check all but the root of the chain.
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 1, 0); // 1-minute max network timeout for CA check

            // The chain is evaluated at the present local time, not at the signing timestamp.
            chain.ChainPolicy.VerificationTime = DateTime.Now;

            var result = chain.Build(cert);
            if (!result)
            {
                return false;
            }

            if (timestampUTC == DateTime.MinValue) return true; // No timestamp, and chain validaion passed already

            // The timestamp must fall strictly between NotBefore and NotAfter, both converted to
            // UTC. For a certificate valid from year 1 to year 3, a timestamp in year 2 passes,
            // while one exactly equal to either bound fails.
            if (cert.NotBefore.ToUniversalTime() < timestampUTC)
                return cert.NotAfter.ToUniversalTime() > timestampUTC;
            return false; // Cert is created after the timestamp, so it is invalid

        }
    }
}
