// Stand-in of the LinkOS printer SDK (cross-platform half): connections over a stream, and over TCP.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
    public abstract class StreamConnection : IConnection
    {
        private Stream _stream;
        private BlockingCollection<byte[]> _received;

        public bool IsConnected => _stream != null;

        /// <summary>Connects and returns the stream to the printer.</summary>
        protected abstract Stream OpenStream();

        public void Open()
        {
            if (_stream != null)
            {
                return;
            }
            // A thread of its own reads the stream, so answers arrive even when the thread pool is busy.
            var stream = _stream = OpenStream();
            var received = _received = new BlockingCollection<byte[]>();
            new Thread(() => ReadAll(stream, received)) { IsBackground = true }.Start();
        }

        public void Close()
        {
            _stream?.Dispose();
            _stream = null;
        }

        public void Write(byte[] data)
        {
            if (_stream == null)
            {
                throw new InvalidOperationException("The connection is not open.");
            }
            _stream.Write(data, 0, data.Length);
            _stream.Flush();
        }

        public byte[] SendAndWaitForResponse(byte[] data, int initialResponseTimeoutMs, int responseCompletionTimeoutMs)
        {
            Write(data);
            var response = new MemoryStream();
            int timeout = initialResponseTimeoutMs;
            while (_received.TryTake(out byte[] chunk, timeout))
            {
                response.Write(chunk, 0, chunk.Length);
                timeout = responseCompletionTimeoutMs;
            }
            return response.ToArray();
        }

        private static void ReadAll(Stream stream, BlockingCollection<byte[]> received)
        {
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var chunk = new byte[count];
                    Array.Copy(buffer, chunk, count);
                    received.Add(chunk);
                }
            }
            catch (Exception)
            {
                // The stream was closed or broke; nothing more arrives.
            }
        }
    }

    public class TcpConnection : StreamConnection
    {
        private readonly string _host;
        private readonly int _port;

        public TcpConnection(string host, int port)
        {
            _host = host;
            _port = port;
        }

        protected override Stream OpenStream()
        {
            var client = new TcpClient();
            try
            {
                client.Connect(_host, _port);
                return new NetworkStream(client.Client, true);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }
    }
}
