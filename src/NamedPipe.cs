/*
 * Wraps a Windows named pipe as ASCII string reads and writes over a FileStream. The client opens
 * an existing pipe with CreateFile and sets connected; the server creates a pipe instance with a
 * restricted security descriptor, and WaitForClient blocks until a peer connects, then returns a
 * new stream over that handle. Only the client sets connected, so server callers work with the
 * returned stream rather than the base methods.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace valrorel
{
    public class NamedPipe
    {
        /// <summary>
        /// Bytes per read and client stream buffer; the server uses twice this for its input buffer
        /// and stream.
        /// </summary>
        protected const int BUFFER_SIZE = 512;
        protected FileStream stream = null;
        protected SafeFileHandle pipeHandle = null;
        protected string pipeName;
        protected bool connected = false;

        protected NamedPipe (string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void DisconnectPipe()
        {
            // Closes the stream before the handle it was built on.
            if (!connected)
                return;
            stream.Close();
            pipeHandle.Close();
        }

        public void WritePipe(string s)
        {
            if (!connected)
                return;
            // ASCIIEncoding turns any non-ASCII character into a question mark; exceptions from
            // writing or flushing are caught and ignored.
            ASCIIEncoding encoder = new ASCIIEncoding ();
            var bytes = encoder.GetBytes (s);

            try
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns what a single read yields, at most 512 bytes, so a longer message arrives over
        /// several calls; an empty string means the read got zero bytes.
        /// </summary>
        public string ReadStringFromPipe()
        {
            var buffer = new byte[BUFFER_SIZE];
            var read = stream.Read (buffer, 0, BUFFER_SIZE);
            var encoder = new ASCIIEncoding ();
            return encoder.GetString (buffer, 0, read);
        }
    }

    public class NamedPipeClient : NamedPipe
    {
        private const uint GENERIC_READ = 0x80000000u;
        private const uint GENERIC_WRITE = 0x40000000u;
        private const uint OPEN_EXISTING = 3u;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern public SafeFileHandle CreateFile(
            String pipeName,
            uint desiredAccess,
            uint shareMode,
            IntPtr sSecurityAttributes,
            uint creationDisposition,
            uint flagAndAttributes,
            IntPtr hTemplate); 

        public NamedPipeClient (string pipeName) : base (pipeName)
        {
        }

        public bool ConnectToPipe()
        {
            // OPEN_EXISTING means nothing is created: the handle is invalid when no server
            // instance is listening, and the method returns false.
            pipeHandle = CreateFile(pipeName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);

            if (pipeHandle.IsInvalid)
                return false;
            connected = true;
            // isAsync is true to match the overlapped flag the handle was opened with.
            stream = new FileStream(pipeHandle, FileAccess.ReadWrite, BUFFER_SIZE, true);
            return true;
        }
    }

    public class NamedPipeServer : NamedPipe
    {
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        private const uint PIPE_WAIT = 0;
        private const uint PIPE_TYPE_BYTE = 0;
        private const uint PIPE_UNLIMITED_INSTANCES = 255;
        private const uint NMPWAIT_WAIT_FOREVER = 0xFFFFFFFF;
        private const int ERROR_PIPE_CONNECTED = 535;

        /// <summary>
        /// Sequential layout lets the marshaller pass this as the native structure; nLength must
        /// hold its marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class SECURITY_ATTRIBUTES
        {
            public int nLength;
            internal IntPtr lpSecurityDescriptor = IntPtr.Zero;
            public int bInheritHandle;
        }

        public enum PeerType
        {
            Client = 0,
            Server = 1
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern public SafeFileHandle CreateNamedPipe(
            String lpName,
            uint dwOpenMode,
            uint dwPipeMode,
            uint nMaxInstances,
            uint nOutBufferSize,
            uint nInBufferSize,
            uint nDefaultTimeOut,
            SECURITY_ATTRIBUTES lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern public int ConnectNamedPipe(
            SafeFileHandle hNamedPipe,
            IntPtr lpOverlapped);


        public NamedPipeServer (string pipeName) : base (pipeName)
        {
        }

        public void CreatePipeServer()
        {
            // Only the system and the pipe's owner (S-1-3-4, owner rights) may open the pipe.
            System.Security.AccessControl.RawSecurityDescriptor rsd =
                new System.Security.AccessControl.RawSecurityDescriptor("D:(A;;GA;;;SY)(A;;GA;;;S-1-3-4)");

            // The native structure holds a raw pointer, so the descriptor is converted to binary
            // form and copied into unmanaged memory; bInheritHandle 1 makes the pipe handle
            // inheritable by child processes.
            SECURITY_ATTRIBUTES sa = new SECURITY_ATTRIBUTES();
            sa.nLength = Marshal.SizeOf(sa);
            sa.bInheritHandle = 1;
            byte[]  rsdArray = new byte[rsd.BinaryLength];
            rsd.GetBinaryForm(rsdArray, 0);
            sa.lpSecurityDescriptor = Marshal.AllocHGlobal(rsdArray.Length);
            Marshal.Copy(rsdArray, 0, sa.lpSecurityDescriptor, rsdArray.Length);

            // Duplex, blocking, byte-mode pipe with no output buffer size and a 1024-byte input
            // buffer; unlimited instances lets a new instance be created while earlier ones still
            // serve clients.
            pipeHandle = CreateNamedPipe(pipeName,
               PIPE_ACCESS_DUPLEX, PIPE_WAIT,
               PIPE_UNLIMITED_INSTANCES, 0,
               BUFFER_SIZE*2, NMPWAIT_WAIT_FOREVER, sa);
            
            // Freed straight after creation, since CreateNamedPipe has already applied the
            // descriptor to the pipe.
            Marshal.FreeHGlobal (sa.lpSecurityDescriptor);
            sa.lpSecurityDescriptor = IntPtr.Zero;

            if (pipeHandle.IsInvalid)
                throw new ApplicationException("Unable to create handle for named pipe");
        }

        public FileStream WaitForClient()
        {
            // ConnectNamedPipe blocks until a client connects; one that connected before the call
            // gives 0 with ERROR_PIPE_CONNECTED, and is connected too.
            int isConnected = ConnectNamedPipe (pipeHandle, IntPtr.Zero);
            if (isConnected != 1 && Marshal.GetLastWin32Error () != ERROR_PIPE_CONNECTED)
                return null;
            // Opened synchronously because the server pipe was created without the overlapped
            // flag; closing the returned stream is the caller's job.
            return new FileStream(pipeHandle, FileAccess.ReadWrite, BUFFER_SIZE * 2, false);
        }
    }
}
