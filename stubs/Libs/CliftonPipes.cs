// Stand-in for the Clifton.Core.Pipes library: named pipes over System.IO.Pipes in byte mode (Mono has
// no message mode). Each string travels as a 4-byte little-endian length followed by its UTF-8 bytes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Clifton.Core.Pipes
{
    public class PipeEventArgs : EventArgs
    {
        public string String { get; }

        public PipeEventArgs(string str) { String = str; }
    }

    public abstract class BasicPipe
    {
        public event EventHandler<PipeEventArgs> DataReceived;
        public event EventHandler PipeClosed;

        protected PipeStream pipeStream;
        protected Action<BasicPipe> asyncReaderStart;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        /// <summary>Reads whole strings until the other end goes away, then raises PipeClosed.</summary>
        public async Task StartStringReaderAsync()
        {
            try
            {
                while (true)
                {
                    byte[] len = await ReadExactly(4).ConfigureAwait(false);
                    if (len == null) break;
                    byte[] data = await ReadExactly(BitConverter.ToInt32(len, 0)).ConfigureAwait(false);
                    if (data == null) break;
                    DataReceived?.Invoke(this, new PipeEventArgs(Encoding.UTF8.GetString(data)));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            Close();
            PipeClosed?.Invoke(this, EventArgs.Empty);
        }

        private async Task<byte[]> ReadExactly(int count)
        {
            byte[] buf = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = await pipeStream.ReadAsync(buf, got, count - got).ConfigureAwait(false);
                if (n == 0) return null;
                got += n;
            }
            return buf;
        }

        public async Task WriteString(string str)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);
            byte[] frame = BitConverter.GetBytes(data.Length).Concat(data).ToArray();
            await writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await pipeStream.WriteAsync(frame, 0, frame.Length).ConfigureAwait(false);
                await pipeStream.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        public void Close()
        {
            pipeStream.Dispose();
        }
    }

    public class ServerPipe : BasicPipe
    {
        public event EventHandler Connected;

        private readonly NamedPipeServerStream serverPipeStream;

        public ServerPipe(string pipeName, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;
            pipeStream = serverPipeStream = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        /// <summary>Waits in the background for a client; on connection raises Connected and starts the reader.</summary>
        public void BeginWaitForConnection()
        {
            serverPipeStream.BeginWaitForConnection(ar =>
            {
                serverPipeStream.EndWaitForConnection(ar);
                Connected?.Invoke(this, EventArgs.Empty);
                asyncReaderStart(this);
            }, null);
        }
    }

    public class ClientPipe : BasicPipe
    {
        private readonly NamedPipeClientStream clientPipeStream;

        public ClientPipe(string serverName, string pipeName, Action<BasicPipe> asyncReaderStart)
        {
            this.asyncReaderStart = asyncReaderStart;
            pipeStream = clientPipeStream = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }

        public void Connect()
        {
            clientPipeStream.Connect();
            asyncReaderStart(this);
        }
    }

    public static class NamedPipeCheck
    {
        /// <summary>
        /// A server pipe is the Unix socket TMPDIR/CoreFxPipe_name. A killed server may leave the file behind,
        /// so it counts only while a socket listens on it (flag 00010000 in /proc/net/unix).
        /// </summary>
        public static bool NamedPipeDoesNotExist(string pipeName)
        {
            string path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
            if (!File.Exists(path)) return true;
            if (!File.Exists("/proc/net/unix")) return false;
            return !File.ReadLines("/proc/net/unix").Any(l => l.EndsWith(" " + path) && l.Split(' ').Contains("00010000"));
        }
    }
}
