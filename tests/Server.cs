using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace valrorel.tests
{
    /// <summary>
    /// The download server of the tests, on 127.0.0.1: it gives its answers in turn, one a request.
    /// </summary>
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public readonly string Url;

        public Server(params Action<HttpListenerResponse>[] answers)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/aulauncher.exe";
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                foreach (Action<HttpListenerResponse> answer in answers)
                {
                    HttpListenerResponse response;
                    try
                    {
                        response = listener.GetContext().Response;
                    }
                    catch (HttpListenerException)
                    {
                        return; // closed with answers left
                    }
                    ThreadPool.QueueUserWorkItem(state =>
                    {
                        try
                        {
                            answer(response);
                            response.Close();
                        }
                        catch (ObjectDisposedException)
                        {
                            // A held answer can outlive its test, and this server.
                        }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Sends the file after holding the request for the delay, with its length or in chunks without one.
        /// </summary>
        public static Action<HttpListenerResponse> File(byte[] content, int delay = 0, bool chunked = false)
        {
            return response =>
            {
                Thread.Sleep(delay);
                response.SendChunked = chunked;
                if (!chunked)
                {
                    response.ContentLength64 = content.Length;
                }
                response.OutputStream.Write(content, 0, content.Length);
            };
        }

        public static Action<HttpListenerResponse> Status(int code, int delay = 0)
        {
            return response =>
            {
                Thread.Sleep(delay);
                response.StatusCode = code;
            };
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
