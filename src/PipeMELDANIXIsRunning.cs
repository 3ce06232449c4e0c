/*
 * Runs a background listener on a local named pipe, letting other processes see this program is
 * running and ask for one flag. Each loop creates a fresh server instance, blocks for a client and
 * serves it on its own thread; Close only sets a flag, which is read after the blocking wait
 * returns.
 */
using System.IO;
using System;
using System.Text;
using System.Threading;

namespace valrorel
{
    class PipeMELDANIXIsRunning
    {
        private Thread listenerThread;
        private readonly NamedPipeServer m_pipe;
        private bool shouldClose = false;


        public PipeMELDANIXIsRunning ()
        {
            m_pipe = new NamedPipeServer("\\\\.\\pipe\\PipeMELDANIXIsRunning");
        }

        public void StartAsync ()
        {
            listenerThread = new Thread (ListenForClients) {IsBackground = true, Name = "PipeMELDANIXIsRunning.listenerThread"};
            listenerThread.Start ();
        }

        public void NoOperation ()
        {
        }

        public void Close ()
        {
            shouldClose = true;
        }

        public void ListenForClients ()
        {
            while (!shouldClose)
            {
                // A new pipe instance each pass, so the next client can connect while earlier ones
                // are still being answered.
                m_pipe.CreatePipeServer ();
                var fs = m_pipe.WaitForClient ();
                // If closing was requested during the wait, the newly connected stream is closed
                // instead of served.
                if (!shouldClose)
                {
                    if (fs != null)
                        new Thread (HandleClient).Start (fs);
                }
                else if (fs != null)
                {
                    fs.Close ();
                }
            }
        }

        private static void HandleClient (Object param)
        {
            var fs = param as FileStream;
            if (fs == null)
                return;
            var buffer = new byte[512];

            // A client that breaks the pipe ends only its own exchange, and the stream is closed.
            try
            {
                var encoder = new ASCIIEncoding ();
                var read = fs.Read (buffer, 0, buffer.Length);
                if (read > 0)
                {
                    var s = encoder.GetString (buffer, 0, read);
                    // Exact match including the trailing NUL; the one-byte reply is 1 when this
                    // process's command line contains silentenumeration, else 0, and any other
                    // message gets no reply.
                    if ("isdailyscan\0"==s)
                    {
                        var silent = Environment.CommandLine.Contains("silentenumeration");
                        buffer = encoder.GetBytes (silent ? "1" : "0");
                        fs.Write (buffer, 0, 1);
                    }
                }
                else
                {
                    // A read of zero bytes is answered with ok.
                    buffer = encoder.GetBytes ("ok");
                    fs.Write (buffer, 0, 2);
                }

                fs.Flush ();
            }
            catch (IOException e)
            {
                Program.LogGlobalException ("Exception in pipe client", e);
            }
            finally
            {
                fs.Close ();
            }
        }
    }
}
