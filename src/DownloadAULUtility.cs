/*
 * Fetches an installer from the installer.url setting, through the system proxy with default
 * credentials, and writes it as aulauncher.exe in the temporary folder. Nothing is thrown to the
 * caller: each caught exception is logged and its type name is appended to the errors list. The
 * temporary folder path is returned whether or not a file was written, so callers must check that
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;


namespace valrorel
{
    public class DownloadAULUtility
    {
        /// <summary>
        /// This method downloads the file into the temporary folder and returns that folder's path.
        /// </summary>
        /// <param name="resources">the resource object containing required settings and resources</param>
        /// <param name="errors">a list of errors to add any errors to</param>
        /// <returns>the path to the temporary folder</returns>
        public static string Download(ResourceManager resources, ref List<string> errors)
        {
            // The path is computed before the try, so every exit, including the invalid-URL one,
            // returns the same folder.
            string outputPath = Path.GetTempPath();
            try
            {
                var url = resources.GetSetting(@"installer.url");

                // A value equal to the setting's own key is treated as unset, the same as null or
                // empty. Nothing is downloaded and only "Invalid url." is recorded.
                if (String.IsNullOrEmpty(url) || url.Equals(@"installer.url"))
                {
                    Logger.Instance.Error("Invalid download url: " + url);
                    errors.Add("Invalid url.");
                    return outputPath;
                }

                Logger.Instance.Info("Downloading AULauncher from " + url);
                var webReq = WebRequest.Create(url);
                // Uses the system proxy with the current user's default credentials, so requests
                // go through a proxy that requires authentication.
                webReq.Proxy = WebRequest.GetSystemWebProxy();
                webReq.Proxy.Credentials = CredentialCache.DefaultCredentials;

                // A response that is not an HttpWebResponse makes the as-cast yield null. A null
                // response or stream skips writing without adding an error.
                using (var response = webReq.GetResponse() as HttpWebResponse)
                {
                    if (response != null)
                    {
                        using (var stream = response.GetResponseStream())
                        {
                            if (stream != null)
                            {
                                try
                                {
                                    // When ContentLength is known, it is cast to int and that many
                                    // bytes are requested. ReadBytes returns fewer if the stream
                                    // ends early, and the shorter array is written as it is.
                                    using (var sr = new BinaryReader(stream))
                                    {
                                        // A response without a length (-1, as when sent in chunks) is read to its end.
                                        var img = response.ContentLength < 0 ? ReadToEnd(stream) : sr.ReadBytes((int) response.ContentLength);
                                        try
                                        {
                                            // FileMode.Create overwrites any earlier
                                            // aulauncher.exe in that folder. An IOException here
                                            // is recorded and logged, but the folder path is still
                                            // returned.
                                            using (var fs = new FileStream(outputPath + "\\aulauncher.exe", FileMode.Create, FileAccess.Write))
                                            {
                                                fs.Write(img, 0, img.Length);
                                                fs.Flush();
                                                fs.Close();
                                            }
                                        }
                                        catch (IOException ioException)
                                        {
                                            errors.Add(ioException.GetType().ToString());
                                            Program.LogGlobalException("IOException in download", ioException);
                                        }
                                        sr.Close();
                                    }
                                }
                                catch (Exception exception)
                                {
                                    Program.LogGlobalException("General Exception in download", exception);

                                    errors.Add(exception.GetType().ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (SecurityException se)
            {
                errors.Add(se.GetType().ToString());
                Program.LogGlobalException("SecurityException in download", se);
            }
            catch (ProtocolViolationException pe)
            {
                errors.Add(pe.GetType().ToString());
                Program.LogGlobalException("ProtocolViolationException in download", pe);
            }
            catch (WebException we)
            {
                // WebException covers HTTP error statuses and network failures from GetResponse;
                // its Response object is concatenated into the log text.
                errors.Add(we.GetType().ToString());
                Program.LogGlobalException("WebException in download. Response: " + we.Response, we);
            }
            catch (Exception e)
            {
                errors.Add(e.GetType().ToString());
                Program.LogGlobalException("General Exception in download", e);
            }
            // This is logged after failures too, so it does not by itself show that the download
            // succeeded.
            Logger.Instance.Info("Downloaded to " + outputPath);
            return outputPath;
        }

        /// <summary>
        /// Used when the server sends no length. It copies the stream into memory until it ends, so
        /// the whole download is held in memory before it is written.
        /// </summary>
        private static byte[] ReadToEnd(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
