/*
 * Wraps one TCP stream socket as a UTF-8 text channel that reports activity through events. Init
 * connects and, on success, starts a background receive loop that raises DataRecieved for each
 * decoded chunk. Send writes a string and first connects if IsConnected is false. Connect and Send
 * each run under their own AsyncLock, and the socket, reader, writer and IsConnected are shared
 * state. Any receive or send failure clears IsConnected, so the next Send connects again with a
 * new socket, reader and writer.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace JsonRpcRT.BasicCommunication
{
    public class BasicSocketOperationsController
    {
        /// <summary>
        /// Upper limit in bytes for each LoadAsync call in RecieveLoop.
        /// </summary>
        private readonly uint _bufferSize;
        private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
        private DataReader _reader;
        private StreamSocket _socket;
        private DataWriter _writer;

        private readonly AsyncLock _connectLock = new AsyncLock();
        private readonly AsyncLock _sendLock = new AsyncLock();

        public BasicSocketOperationsController(string hostName, string hostPort, uint bufferSize)
        {
            _socket = new StreamSocket();

            HostName = new HostName(hostName);
            HostPort = hostPort;

            _bufferSize = bufferSize;
            
            // Partial lets LoadAsync return as soon as some bytes arrive, instead of waiting for
            // the full _bufferSize. Connect replaces this socket, reader and writer before they
            // are used.
            _reader = new DataReader(_socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
            _writer = new DataWriter(_socket.OutputStream);
        }

        #region EVENTS

        public event ConnectedEventHandler Connected;
        public event DisconnectedEventHandler Disconnected;
        public event RecievedDataEventHandler DataRecieved;
        public event SentDataEventHandler DataSent;
        public event LogEventHandler Log;

        private void OnConnected()
        {
            Connected?.Invoke();
        }

        private void OnDisconnected()
        {
            Disconnected?.Invoke();
        }

        private void OnDataRecieved(string data)
        {
            DataRecieved?.Invoke(data);
        }

        private void OnDataSent(string data)
        {
            DataSent?.Invoke(data);
        }

        private void OnLog(string text)
        {
            Log?.Invoke(text);
        }

        #endregion

        #region PROPERTIES

        public HostName HostName { get; set; }
        public string HostPort { get; set; }

        public bool IsConnected { get; set; }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// RecieveLoop is not awaited, so Init returns true while the loop keeps running in the
        /// background.
        /// </summary>
        public async Task<bool> Init()
        {
            //wait forconnection
            if (await Connect())
            {
                RecieveLoop();    //if connection succeeds then start continous recieve loop
                return true;
            }
            else
            {
                return false;
            }
        }

        private async Task<bool> Connect()
        {
            //make rentrant
            using (await _connectLock.LockAsync())
            {
                try
                {
                    // Callers that queued on the lock behind a successful attempt get true here
                    // and reuse the open socket.
                    if (IsConnected) return true;

                    //a socket connects once, so every attempt gets a new one
                    _socket.Dispose();
                    _socket = new StreamSocket();
                    _reader = new DataReader(_socket.InputStream) { InputStreamOptions = InputStreamOptions.Partial };
                    _writer = new DataWriter(_socket.OutputStream);
                    await _socket.ConnectAsync(HostName, HostPort);
                    
                    OnLog("Connected!");
                    OnConnected();
                    // The flag is set after the events are raised, so a Connected handler that
                    // reads IsConnected still sees false.
                    IsConnected = true;
                    
                    return true;
                }
                catch (Exception ex)
                {
                    // IsConnected stays false, so a later Send will try again and dispose this
                    // unconnected socket first.
                    OnLog($"Connect failed with error: {ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Only the event and the flag change here; the socket stays open until the next Connect
        /// disposes it.
        /// </summary>
        private void Disconnect()
        {
            OnLog("Disconnected!");
            OnDisconnected();
            IsConnected = false;
        }

        #endregion

        #region RECIEVE

        /// <summary>
        /// Each exception is caught inside the loop, because an async void method has no task to
        /// carry it. The loop ends only when a load returns zero bytes (the peer closed) or a call
        /// fails, and both paths call Disconnect.
        /// </summary>
        private async void RecieveLoop()
        {
            while (true)
            {
                try
                {
                    var size = await _reader.LoadAsync(_bufferSize);
                    if (size == 0)
                    {
                        Disconnect();
                        break;
                    }

                    //size counts bytes, and a character cut between two loads comes with the second
                    var bytes = new byte[size];
                    _reader.ReadBytes(bytes);
                    // Only complete characters are counted. If a load ends after two bytes of the
                    // three-byte '€', those bytes are not counted and stay inside _decoder.
                    var chars = new char[_decoder.GetCharCount(bytes, 0, bytes.Length)];
                    _decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
                    string message = new string(chars);
                    OnLog($"Recieved: {message}");
                    OnDataRecieved(message);
                }
                catch (Exception ex)
                {
                    OnLog("Recieve failed with error: " + ex.Message);
                    Disconnect();
                    break;
                }
            }
        }

        #endregion

        #region SEND

        /// <summary>
        /// The send lock is held while Init takes the connect lock, so callers always take the
        /// locks in that order. Any exception returns false and marks the controller disconnected.
        /// </summary>
        public async Task<bool> Send(string text)
        {
            //make rentrant
            using (await _sendLock.LockAsync())
            {
                try
                {
                    if (!IsConnected)
                    {
                        if (!await Init())
                        {
                            return false;
                        }
                    }

                    _writer.WriteString(text);
                    // WriteString only buffers the text in the writer, and StoreAsync pushes it to
                    // the socket.
                    await _writer.StoreAsync();

                    OnLog($"Data was sent {text}");
                    OnDataSent(text);
                    return true;
                }
                catch (Exception ex)
                {
                    OnLog($"Send failed with error: {ex.Message}");
                    Disconnect();
                    return false;
                }
            }
        }

        #endregion
    }
}
