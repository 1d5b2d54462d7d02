// Stand-in for the Windows Runtime's networking API (Windows.Networking, Windows.Networking.Sockets and
// Windows.Storage.Streams), which exists only on Windows: the members that BasicSocketOperationsController
// calls, doing the real work over a System.Net.Sockets TCP connection.

namespace Windows.Networking
{
    public class HostName
    {
        public HostName(string hostName)
        {
            this.Name = hostName;
        }

        internal string Name { get; }
    }
}

namespace Windows.Networking.Sockets
{
    using System.Net.Sockets;
    using System.Threading.Tasks;

    public class StreamSocket
    {
        private readonly TcpClient _client = new TcpClient();

        // The reader and the writer get these before the connection is made; they reach it through the client.
        public TcpClient InputStream
        {
            get { return this._client; }
        }

        public TcpClient OutputStream
        {
            get { return this._client; }
        }

        public Task ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return this._client.ConnectAsync(remoteHostName.Name, int.Parse(remoteServiceName));
        }

        public void Dispose()
        {
            this._client.Dispose();
        }
    }
}

namespace Windows.Storage.Streams
{
    using System;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    public enum InputStreamOptions
    {
        Partial
    }

    public class DataReader
    {
        private readonly TcpClient _input;
        private byte[] _loaded = new byte[0];

        public DataReader(TcpClient input)
        {
            this._input = input;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>
        /// Waits for what arrives, up to count bytes; 0 when the other side has closed.
        /// </summary>
        public async Task<uint> LoadAsync(uint count)
        {
            this._loaded = new byte[count];
            return (uint)await this._input.GetStream().ReadAsync(this._loaded, 0, (int)count);
        }

        /// <summary>
        /// Copies from the start of the last load every time, unlike a Windows DataReader, which
        /// moves its position past what it has read.
        /// </summary>
        public void ReadBytes(byte[] value)
        {
            Array.Copy(this._loaded, value, value.Length);
        }
    }

    public class DataWriter
    {
        private readonly TcpClient _output;
        private readonly StringBuilder _held = new StringBuilder();

        public DataWriter(TcpClient output)
        {
            this._output = output;
        }

        public void WriteString(string value)
        {
            this._held.Append(value);
        }

        public async Task StoreAsync()
        {
            byte[] bytes = Encoding.UTF8.GetBytes(this._held.ToString());
            this._held.Clear();
            await this._output.GetStream().WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
