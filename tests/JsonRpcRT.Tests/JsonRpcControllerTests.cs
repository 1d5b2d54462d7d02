/*
 * Tests the controller against a real TCP peer. Each test listens on a loopback port, lets a
 * controller connect, then reads what the controller writes as JSON and writes raw text or bytes
 * back. Helpers build answers and notifications, and an accepted client lives for one test and is
 * released in Dispose. Log lines collected through NewLog show how connection events and bad input
 * are reported.
 */
namespace JsonRpcRT.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;

    using JsonRpcRT.RemoteMethodsHandling;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Xunit;

    public class JsonRpcControllerTests : IDisposable
    {
        /// <summary>
        /// Bounds every accept and read, so a message that never comes fails the test after five
        /// seconds instead of hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private readonly ConcurrentQueue<string> _logs = new ConcurrentQueue<string>();
        /// <summary>
        /// Port 0 lets the system choose a free port, which the tests read back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _peer;
        /// <summary>
        /// Kept across reads; with SupportMultipleContent, JSON values that follow one another on
        /// the stream are read one at a time.
        /// </summary>
        private JsonTextReader _peerReader;

        public JsonRpcControllerTests()
        {
            this._listener.Start();
        }

        public void Dispose()
        {
            this._peer?.Dispose();
            this._listener.Stop();
        }

        #region The other peer

        private JsonRpcController NewController(int port, bool showSocketLevelLogs)
        {
            JsonRpcController controller = new JsonRpcController("127.0.0.1", port.ToString(), showSocketLevelLogs);
            // Kept short so the tests that leave a request unanswered get their null result
            // quickly.
            controller.RequestTimeout = 500;
            controller.NewLog += text =>
                {
                    this._logs.Enqueue(text);
                    return null;
                };
            return controller;
        }

        /// <summary>
        /// The controller connects first, and the pending connection is then accepted from the
        /// listener, which sets up the peer's reader.
        /// </summary>
        private async Task<JsonRpcController> ConnectAsync(bool showSocketLevelLogs = false)
        {
            JsonRpcController controller = this.NewController(((IPEndPoint)this._listener.LocalEndpoint).Port, showSocketLevelLogs);
            Assert.True(await controller.InitAsync());
            await this.AcceptPeerAsync();
            return controller;
        }

        private async Task AcceptPeerAsync()
        {
            this._peer = await this._listener.AcceptTcpClientAsync().WaitAsync(Wait);
            this._peerReader = new JsonTextReader(new StreamReader(this._peer.GetStream())) { SupportMultipleContent = true };
        }

        /// <summary>
        /// The reader is moved to the next token before the whole value starting there is loaded;
        /// the result is a JObject or a JArray.
        /// </summary>
        private async Task<JToken> ReadAsync()
        {
            Func<Task<JToken>> read = async () =>
                {
                    await this._peerReader.ReadAsync();
                    return await JToken.ReadFromAsync(this._peerReader);
                };
            return await read().WaitAsync(Wait);
        }

        private async Task WriteAsync(string text)
        {
            await this._peer.GetStream().WriteAsync(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// Copies the request's id so the controller can match the answer; member is "result" or
        /// "error".
        /// </summary>
        private static JObject Answer(JToken request, string member, JToken content)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = request["id"], [member] = content };
        }

        /// <summary>
        /// A notification with no id; for example, Notification(3) has params [3].
        /// </summary>
        private static string Notification(int number)
        {
            return "{\"jsonrpc\":\"2.0\",\"method\":\"count\",\"params\":[" + number + "]}";
        }

        /// <summary>
        /// Stores the response it gets, so the test can check which answer reached which handler.
        /// </summary>
        private sealed class AddHandler : RemoteMethodRequestHandler
        {
            public AddHandler(int a)
            {
                this.MethodParams["a"] = a;
            }

            public MethodResponse Response { get; private set; }

            public override string GetMethodName()
            {
                return "add";
            }

            public override void ParseResponse(MethodResponse response)
            {
                this.Response = response;
            }
        }

        #endregion

        [Fact]
        public async Task InitConnectsOrFailsWithALogLine()
        {
            JsonRpcController controller = await this.ConnectAsync();
            Assert.True(controller.IsConnected);
            Assert.Empty(this._logs); // the socket's "Connected!" shows only with showSocketLevelLogs

            // Starting and then stopping a listener on port 0 yields a port with nothing
            // listening, so the connection is refused.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            JsonRpcController refused = this.NewController(closedPort, true);
            Assert.False(await refused.InitAsync());
            Assert.False(refused.IsConnected);
            Assert.Contains(this._logs, line => line.StartsWith("Connect failed"));
        }

        [Fact]
        public async Task SendRequestGivesResultErrorOrNullAfterTimeout()
        {
            JsonRpcController controller = await this.ConnectAsync();

            // The request is started without awaiting, so the peer can read it and write the
            // answer while it waits.
            Task<MethodResponse> added = controller.SendRequestAsync("add", new Dictionary<string, dynamic> { ["a"] = 2, ["b"] = 3 });
            JToken request = await this.ReadAsync();
            Assert.Equal("add", (string)request["method"]);
            Assert.Equal(3, (int)request["params"]["b"]);
            await this.WriteAsync(Answer(request, "result", 5).ToString(Formatting.None));
            MethodResponse response = await added;
            Assert.Equal(ResponseType.NormalResponse, response.Type);
            // Content holds the JSON token of the result, so it is cast through JToken.
            Assert.Equal(5, (int)(JToken)response.Content);

            Task<MethodResponse> failed = controller.SendRequestAsync("missing", new Dictionary<string, dynamic>());
            request = await this.ReadAsync();
            // An empty parameter dictionary produces no params member at all.
            Assert.Null(request["params"]);
            await this.WriteAsync(Answer(request, "error", new JObject { ["code"] = -32601 }).ToString(Formatting.None));
            response = await failed;
            Assert.Equal(ResponseType.ErrorResponse, response.Type);
            Assert.Equal(-32601, (int)((JToken)response.Content)["code"]);

            // This request is read but never answered, so after RequestTimeout it gives null
            // instead of throwing.
            Task<MethodResponse> unanswered = controller.SendRequestAsync("add", new Dictionary<string, dynamic>());
            await this.ReadAsync();
            Assert.Null(await unanswered);
        }

        [Fact]
        public async Task AnswersThatBreakTheRulesAreLoggedAndLeaveTheRequestUnanswered()
        {
            JsonRpcController controller = await this.ConnectAsync();

            Task<MethodResponse> pending = controller.SendRequestAsync("add", new Dictionary<string, dynamic>());
            JToken request = await this.ReadAsync();
            JObject both = Answer(request, "result", 5);
            both["error"] = new JObject();
            JObject noVersion = Answer(request, "result", 5);
            noVersion.Remove("jsonrpc");
            JObject otherId = Answer(request, "result", 5);
            otherId["id"] = 99;
            // Three answers in one write with no separators: one with both result and error, one
            // without "jsonrpc", and one whose id 99 matches no pending request. Each is rejected
            // with its own log line, so the real request still times out.
            await this.WriteAsync(string.Concat(new[] { both, noVersion, otherId }.Select(answer => answer.ToString(Formatting.None))));

            Assert.Null(await pending);
            Assert.Contains("Recieved resposne with method and error at the same - syntax error!", this._logs);
            Assert.Contains("Recieved correct JSON, but without protocol JSON-RPC version", this._logs);
            Assert.Contains("Recieved resposne with invalid id", this._logs);
        }

        [Fact]
        public async Task SendNotificationSendsNoIdAndShowsSocketLogsWhenAsked()
        {
            JsonRpcController controller = await this.ConnectAsync(true);

            Assert.True(await controller.SendNotificationAsync("message", new Dictionary<string, dynamic> { ["text"] = "hi" }));
            JObject notification = (JObject)await this.ReadAsync();
            Assert.Equal("2.0", (string)notification["jsonrpc"]);
            Assert.Equal("message", (string)notification["method"]);
            Assert.Equal("hi", (string)notification["params"]["text"]);
            // The missing id marks the message as a notification, and SendNotificationAsync
            // returns without waiting for an answer.
            Assert.False(notification.ContainsKey("id"));
            Assert.Contains(this._logs, line => line.StartsWith("Data was sent"));

            // after the peer closes, the next send connects again
            this._peer.Dispose();
            // Polls for up to 500 × 10 ms = 5 s until the controller notices that the peer has
            // closed.
            for (int i = 0; i < 500 && controller.IsConnected; i++)
                await Task.Delay(10);
            // This send reconnects, so the listener gets a new connection, which replaces _peer
            // and its reader.
            Assert.True(await controller.SendNotificationAsync("message", new Dictionary<string, dynamic>()));
            await this.AcceptPeerAsync();
            Assert.Equal("message", (string)(await this.ReadAsync())["method"]);
        }

        [Fact]
        public async Task SendBatchRequestHandsEachHandlerItsAnswerOrGivesFalse()
        {
            JsonRpcController controller = await this.ConnectAsync();

            AddHandler first = new AddHandler(1);
            AddHandler second = new AddHandler(2);
            Task<bool> sent = controller.SendBatchRequestAsync(new[] { first, second });
            JArray batch = (JArray)await this.ReadAsync();
            // The answers are written in reverse order, so they can only reach the right handlers
            // by id, not by position.
            JArray answers = new JArray(batch.Reverse().Select(request => Answer(request, "result", request["params"]["a"])));
            await this.WriteAsync(answers.ToString(Formatting.None));
            Assert.True(await sent);
            Assert.Equal(1, (int)(JToken)first.Response.Content);
            Assert.Equal(2, (int)(JToken)second.Response.Content);

            sent = controller.SendBatchRequestAsync(new[] { new AddHandler(3), new AddHandler(4) });
            batch = (JArray)await this.ReadAsync();
            // Only the first call is answered, so the batch gives false.
            await this.WriteAsync(new JArray(Answer(batch[0], "result", 3)).ToString(Formatting.None));
            Assert.False(await sent);
        }

        [Fact]
        public async Task PeerNotificationReachesItsExecutor()
        {
            JsonRpcController controller = await this.ConnectAsync();
            TaskCompletionSource<object> received = new TaskCompletionSource<object>();
            controller.RegisterRemoteNotificationExecutor("message", methodParams => received.SetResult(methodParams));

            // multi-byte text, cut inside a character
            byte[] bytes = Encoding.UTF8.GetBytes("{\"jsonrpc\":\"2.0\",\"method\":\"message\",\"params\":{\"text\":\"hé\"}}");
            // The cut falls right after the byte 0xC3, so the first write ends inside a character,
            // and the text must still arrive whole once the rest is written.
            int cut = Array.IndexOf(bytes, (byte)0xC3) + 1;
            await this._peer.GetStream().WriteAsync(bytes, 0, cut);
            // The pause makes the two parts arrive in separate reads.
            await Task.Delay(100);
            await this._peer.GetStream().WriteAsync(bytes, cut, bytes.Length - cut);
            Assert.Equal("hé", (string)((JToken)await received.Task.WaitAsync(Wait))["text"]);
        }

        [Fact]
        public async Task PeerRequestsAreAnsweredUnderTheirIdsAndBatchesTogether()
        {
            JsonRpcController controller = await this.ConnectAsync();
            controller.RegisterRemoteMethodExecutor(
                "echo",
                methodParams => Task.FromResult(new MethodResponse { Type = ResponseType.NormalResponse, Content = methodParams }));
            controller.RegisterRemoteMethodExecutor(
                "fail",
                methodParams => Task.FromResult(new MethodResponse { Type = ResponseType.ErrorResponse, Content = methodParams }));

            // A single request is answered with a single object carrying the same id, and echo
            // returns its params as the result.
            await this.WriteAsync("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"echo\",\"params\":[1]}");
            JToken answer = await this.ReadAsync();
            Assert.Equal(7, (int)answer["id"]);
            Assert.Equal(1, (int)answer["result"][0]);

            // Both requests of the batch are answered in one array, in request order; the
            // ErrorResponse's Content becomes the error member.
            await this.WriteAsync(
                "[{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"echo\",\"params\":[2]},"
                + "{\"jsonrpc\":\"2.0\",\"id\":9,\"method\":\"fail\",\"params\":[3]}]");
            JArray answers = (JArray)await this.ReadAsync();
            Assert.Equal(2, answers.Count);
            Assert.Equal(8, (int)answers[0]["id"]);
            Assert.Equal(2, (int)answers[0]["result"][0]);
            Assert.Equal(9, (int)answers[1]["id"]);
            Assert.Equal(3, (int)answers[1]["error"][0]);
        }

        [Fact]
        public async Task StreamIsSplitIntoMessagesEachHandledOnceAndNonJsonIsLogged()
        {
            JsonRpcController controller = await this.ConnectAsync();
            BlockingCollection<int> received = new BlockingCollection<int>();
            // Each handled notification adds its number, so the test can count how often each one
            // arrived.
            controller.RegisterRemoteNotificationExecutor("count", methodParams => received.Add((int)((JToken)methodParams)[0]));

            // Two messages in one write must be handled as two.
            await this.WriteAsync(Notification(1) + Notification(2));
            string split = Notification(3);
            // One message split at character 20 across two writes, with a pause between them, must
            // be handled once.
            await this.WriteAsync(split.Substring(0, 20));
            await Task.Delay(100);
            await this.WriteAsync(split.Substring(20));
            // The stray x is logged and skipped, "{not json}" fails to parse and is logged, and
            // the notification after them is still handled.
            await this.WriteAsync("x{not json}" + Notification(4));

            List<int> handled = new List<int>();
            // Takes at most four numbers and stops at the first wait that times out; a duplicate
            // would show up as a repeated number.
            for (int i = 0; i < 4 && received.TryTake(out int number, Wait); i++)
                handled.Add(number);
            // The numbers are compared sorted, because messages are handled asynchronously and may
            // finish in any order.
            Assert.Equal(new[] { 1, 2, 3, 4 }, handled.OrderBy(number => number));
            Assert.Contains("Wrong data, skipping x character", this._logs);
            Assert.Contains(this._logs, line => line.StartsWith("Recieved wrong JSON"));
        }
    }
}
