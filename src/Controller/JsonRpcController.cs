/*
 * Implements a JSON-RPC 2.0 peer on top of the socket connection provided by
 * BasicSocketOperationsController. Incoming text arrives through the DataRecieved event and is
 * appended to a buffer. The buffer is cut into complete top-level JSON values by counting braces
 * and brackets, and each value is passed to ProcessMessage while an async lock is held. Each
 * outgoing request gets an incrementing integer id and a TaskCompletionSource stored in a
 * concurrent dictionary; when a matching response is parsed, it is stored beside that source and
 * the source is completed, waking the sender, which waits up to RequestTimeout. Handlers for
 * incoming method calls and notifications are registered by method name.
 */
namespace JsonRpcRT
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;

    using JsonRpcRT.BasicCommunication;
    using JsonRpcRT.RemoteMethodsHandling;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class JsonRpcController
    {
        #region Private, protected fields

        /// <summary>
        /// Written into every outgoing message, and incoming messages must carry exactly this
        /// string in "jsonrpc" or they are rejected.
        /// </summary>
        private const string ProtocolVersion = "2.0";

        private readonly BasicSocketOperationsController _basicSocketOperationsController;
        /// <summary>
        /// Serializes DataRecieved handling so that two chunks never modify _recievedDataBuffer at
        /// the same time, and their messages are processed in arrival order.
        /// </summary>
        private readonly AsyncLock _recieveLock = new AsyncLock();
        private readonly Dictionary<string, RemoteMethodExecutionEventHandler> _remoteMethodExecutors;
        private readonly Dictionary<string, RemoteNotificationExecutionEventHandler> _remoteNotificationExecutors;
        /// <summary>
        /// Maps each outgoing request id to its completion source and its response; Item2 stays
        /// null until a matching reply arrives, and the sender removes the entry once it stops
        /// waiting.
        /// </summary>
        private readonly ConcurrentDictionary<int, Tuple<TaskCompletionSource<VoidTypeStruct>, MethodResponse>> _requestsDictionary;

        /// <summary>
        /// Last id handed out; UniqueId increments it before returning, so the first id is 1.
        /// </summary>
        private int _uniqueIdHolder;

        /// <summary>
        /// Holds the unfinished tail of received text between DataRecieved calls, so that a JSON
        /// value split across socket reads is completed by the next chunk.
        /// </summary>
        private string _recievedDataBuffer = "";
        
        #endregion

        #region Constructors and destructors

        public JsonRpcController(string hostName, string hostPort, bool showSocketLevelLogs = false)
        {
            this._uniqueIdHolder = 0;
            this._requestsDictionary =
                new ConcurrentDictionary<int, Tuple<TaskCompletionSource<VoidTypeStruct>, MethodResponse>>();

            this._remoteMethodExecutors = new Dictionary<string, RemoteMethodExecutionEventHandler>();
            this._remoteNotificationExecutors = new Dictionary<string, RemoteNotificationExecutionEventHandler>();
            
            // RecieveBufferLength is read here, once; its initializer has already run, so the
            // socket controller gets 1024 unless a derived constructor path changes it earlier,
            // and later assignments to the field do not reach the socket controller.
            this._basicSocketOperationsController = new BasicSocketOperationsController(
                hostName,
                hostPort,
                (uint)this.RecieveBufferLength);

            // Socket-level log lines are forwarded to NewLog only when requested; otherwise they
            // are not subscribed to at all.
            if (showSocketLevelLogs)
                this._basicSocketOperationsController.Log += this.BasicSocketOperationsControllerLog;

            this._basicSocketOperationsController.DataRecieved += this.BasicSocketOperationsControllerDataRecieved;
        }

        #endregion
        
        #region Public properties

        /// <summary>
        /// Increment-then-read, so each call yields the next integer: with _uniqueIdHolder at 4,
        /// the call returns 5 and leaves 5 stored.
        /// </summary>
        private int UniqueId
        {
            get
            {
                this._uniqueIdHolder++;
                return this._uniqueIdHolder;
            }
        }

        public bool IsConnected
        {
            get
            {
                return this._basicSocketOperationsController.IsConnected;
            }
        }

        /// <summary>
        /// Ceiling for the leftover text kept in _recievedDataBuffer; past it,
        /// GetMessagesFromBuffer discards the whole leftover.
        /// </summary>
        public int MaximumBufferLength = 64000;

        public int RecieveBufferLength = 1024;

        /// <summary>
        /// Max time for wait for response to request.
        /// </summary>
        public int RequestTimeout = 5000; // in milliseconds

        #endregion

        #region Public events

        public event LogEventHandler NewLog;

        #endregion

        #region Private methods

        private void OnLog(string text)
        {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot leave a null to invoke.
            LogEventHandler handler = this.NewLog;
            if (handler != null)
                handler(text);
        }

        #endregion

        #region Internal methods

        internal void Log(string text)
        {
            this.OnLog(text);
        }

        #endregion

        #region Public methods and operators

        /// <summary>
        /// Runs Init on the thread pool and hands back its result; Init never throws, so a failure
        /// appears only as false plus a log line.
        /// </summary>
        public async Task<bool> InitAsync()
        {
            /// true for success
            bool returnValue = false;
            await Task.Run(
                async () =>
                    {
                        returnValue = await this.Init();
                    });
            return returnValue;
        }

        /// <summary>
        /// true for success
        /// </summary>
        /// <returns>Task<bool></returns>
        private async Task<bool> Init()
        {
            bool returnValue = false;
            try
            {
                // Any exception from the socket controller's Init is caught and logged, and
                // returnValue keeps false.
                returnValue = await this._basicSocketOperationsController.Init();
            }
            catch (Exception exception)
            {
                this.Log(string.Format("Error with JsonRpcController init. {0}", exception.Message));
            }
            return returnValue;
        }
        #endregion

        #region Async methods

        /// <summary>
        /// Registering the same name twice replaces the earlier handler through the indexer; the
        /// plain Dictionary used here is not a concurrent collection.
        /// </summary>
        public void RegisterRemoteMethodExecutor(
            string methodName,
            RemoteMethodExecutionEventHandler handler)
        {
            this._remoteMethodExecutors[methodName] = handler;
        }

        public void RegisterRemoteNotificationExecutor(
            string methodName,
            RemoteNotificationExecutionEventHandler handler)
        {
            this._remoteNotificationExecutors[methodName] = handler;
        }

        /// <summary>
        /// Returns null when no executor is registered for the name; otherwise the executor's
        /// response is stamped with the request's id and method name, so the reply can be matched
        /// by the remote side.
        /// </summary>
        private async Task<MethodResponse> ExecuteRemoteMethod(MethodRequest request)
        {
            if (this._remoteMethodExecutors.ContainsKey(request.MethodName))
            {
                MethodResponse response = await this._remoteMethodExecutors[request.MethodName].Invoke(request.MethodParams);
                response.Id = request.Id;
                response.MethodName = request.MethodName;
                return response;
            }

            return null;
        }

        /// <summary>
        /// Notifications for names without a registered handler are dropped silently, since
        /// notifications get no reply.
        /// </summary>
        private void ExecuteRemoteNotification(string methodName, object methodParams)
        {
            if (this._remoteNotificationExecutors.ContainsKey(methodName))
            {
                this._remoteNotificationExecutors[methodName].Invoke(methodParams);
            }
        }

        #endregion

        #region Events Async

        /// <summary>
        /// async void event handler: the caller cannot await it, and the lock makes overlapping
        /// invocations queue instead of interleaving.
        /// </summary>
        private async void BasicSocketOperationsControllerDataRecieved(string data)
        {
            using (await this._recieveLock.LockAsync())
            {
                var messages = this.GetMessagesFromBuffer(data);

                foreach (var singleMessage in messages)
                {
                    this.ProcessMessage(singleMessage);
                }
            }
        }

        #endregion
        
        #region JSON processing

        /// <summary>
        /// Scans from the start of the buffer; whenever brace and bracket depth both return to
        /// zero, everything up to and including that character is one message and is removed from
        /// the buffer. For example, buffer {"a":1}{"b" yields {"a":1} at the closing brace, index
        /// 6, while {"b" stays buffered with brace depth 1, waiting for more data.
        /// </summary>
        private IEnumerable<string> GetMessagesFromBuffer(string newData)
        {
            this._recievedDataBuffer += newData;
            Collection<string> returnValue = new Collection<string>();

            int braceCount = 0;
            int bracketsCount = 0;
            int currentPosition = 0;

            while (currentPosition < this._recievedDataBuffer.Length)
            {
                char currentChar = this._recievedDataBuffer[currentPosition];
                // A backslash skips itself and the following character, so an escaped brace or
                // bracket is not counted.
                if (currentChar == '\\')
                {
                    currentPosition += 2;
                    continue;
                }
                
                if (currentChar == '{')
                    braceCount++;
                if (currentChar == '[')
                    bracketsCount++;
                if (currentChar == '}')
                    braceCount--;
                if (currentChar == ']')
                    bracketsCount--;
                
                // Depth is zero after a closing character ends a value, but also at any character
                // read at depth zero, such as a space or comma between values, and the next check
                // sorts these cases.
                if (braceCount == 0 && bracketsCount == 0)
                {
                    string recievedValue = this._recievedDataBuffer.Substring(0, currentPosition + 1);
                    // A single-character cut is a stray character at depth zero rather than a JSON
                    // value, so it is logged and dropped; a run of N such characters is removed
                    // one at a time.
                    if (recievedValue.Length > 1)
                    {
                        returnValue.Add(recievedValue);
                    }
                    else
                    {
                        this.Log(string.Format(@"Wrong data, skipping {0} character", recievedValue));
                    }
                    // After a cut, counters and position restart at zero on the shortened buffer,
                    // so each message is measured from its own first character.
                    this._recievedDataBuffer = this._recievedDataBuffer.Substring(currentPosition + 1);

                    braceCount = 0;
                    bracketsCount = 0;
                    currentPosition = 0;
                    continue;
                }
                
                currentPosition++;
            }

            // Applied only to text left over after all complete messages are cut; an unfinished
            // value longer than MaximumBufferLength, 64000 by default, is discarded entirely.
            if (this._recievedDataBuffer.Length > this.MaximumBufferLength)
            {
                this._recievedDataBuffer = string.Empty;
            }

            return returnValue;
        }

        /// <summary>
        /// Sorts one parsed object into notification, incoming request or response to our request.
        /// Only an incoming request with an integer id is returned; all other cases are handled
        /// here or logged, and return null.
        /// </summary>
        private MethodRequest ProcessSingleJsonMessage(JObject recievedValue)
        {
            // Stays -1 unless an id is parsed; ids from UniqueId start at 1, so -1 never matches a
            // pending request.
            int id = -1;
            var properties = recievedValue.Properties().Select((p) => p.Name).ToList();
            if (properties.Contains("jsonrpc") && (string)recievedValue["jsonrpc"] == ProtocolVersion)
            {
                if (!properties.Contains("id"))
                {
                    // recieved notification
                    if (properties.Contains("method"))
                    {
                        string methodName = (string)recievedValue["method"];
                        object methodParams = properties.Contains("params")
                                                   ? recievedValue["params"]
                                                   : null;

                        // Notification handlers run on the thread pool without being awaited, so a
                        // slow handler does not hold the receive lock, and its exceptions do not
                        // reach this method.
                        Task.Run(() => this.ExecuteRemoteNotification(methodName, methodParams));
                    }
                    else
                    {
                        this.Log("Probably recieved notification, but without method name");
                    }
                }
                else
                {
                    if (properties.Contains("method"))
                    {
                        // recieved request for remote method
                        if (!int.TryParse(recievedValue["id"].ToString(), out id))
                        {
                            this.Log(@"Wrong method id");
                        }
                        else
                        {
                            string methodName = (string)recievedValue["method"];
                            object methodParams = properties.Contains("params")
                                                       ? recievedValue["params"]
                                                       : null;

                            return new MethodRequest
                                       {
                                           Id = id,
                                           MethodName = methodName,
                                           MethodParams = methodParams
                                       };
                        }
                    }
                    else if ((properties.Contains("result") || properties.Contains("error"))
                             && (recievedValue["id"] == null
                                 || int.TryParse(recievedValue["id"].ToString(), out id)))
                    {
                        // recieved reposnse to our request
                        if (properties.Contains("result") && properties.Contains("error"))
                        {
                            this.Log("Recieved resposne with method and error at the same - syntax error!");
                        }
                        else
                        {
                            // When the id passed through the null-token branch, id is still -1,
                            // the lookup fails, and this is logged as a server error below.
                            if (this._requestsDictionary.ContainsKey(id))
                            {
                                var originalRequest = this._requestsDictionary[id].Item1;

                                MethodResponse response = new MethodResponse();
                                if (properties.Contains("result"))
                                {
                                    response.Type = ResponseType.NormalResponse;
                                    response.Content = recievedValue["result"];
                                }
                                else
                                {
                                    response.Type = ResponseType.ErrorResponse;
                                    response.Content = recievedValue["error"];
                                }

                                // The response is stored before SetResult so that the waiting
                                // sender, resumed by SetResult, already sees Item2 set. A second
                                // reply with the same id while the entry remains would make
                                // SetResult throw, because the source is already completed.
                                this._requestsDictionary[id] = new Tuple<TaskCompletionSource<VoidTypeStruct>, MethodResponse>(
                                    originalRequest, response);
                                originalRequest.SetResult(new VoidTypeStruct());
                            }
                            else
                            {
                                if (recievedValue["id"] == null)
                                {
                                    this.Log("Recieved server error");
                                }
                                else
                                {
                                    this.Log("Recieved resposne with invalid id");
                                }
                            }
                        }
                    }
                    else
                    {
                        this.Log("Recieved unrecognized JSON");
                    }
                }
            }
            else
            {
                this.Log(@"Recieved correct JSON, but without protocol JSON-RPC version");
            }

            return null;
        }

        #endregion

        #region Other events

        /// <summary>
        /// Returns null only to satisfy the handler's signature; the text is forwarded to NewLog.
        /// </summary>
        private EventHandler BasicSocketOperationsControllerLog(string text)
        {
            this.Log(text);
            return null;
        }

        #endregion

        #region Preparing JSONs

        /// <summary>
        /// Passing no requestId leaves "id" out, which makes the message a notification under
        /// JSON-RPC 2.0. "params" is added only when non-empty, so an empty dictionary sends no
        /// params; a null dictionary throws at Count.
        /// </summary>
        private static Dictionary<string, dynamic> CreateRequestDict(int? requestId, string methodName, Dictionary<string, dynamic> methodParams)
        {
            Dictionary<string, dynamic> requestMessageValues = new Dictionary<string, dynamic>();

            if (requestId.HasValue)
            {
                requestMessageValues["id"] = requestId;
            }
            requestMessageValues["jsonrpc"] = ProtocolVersion;
            requestMessageValues["method"] = methodName;

            if (methodParams.Count > 0)
            {
                requestMessageValues["params"] = methodParams;
            }
            return requestMessageValues;
        }

        private string PrepareRequestString(int? requestId, string methodName, Dictionary<string, dynamic> methodParams)
        {
            try
            {
                // Serialization errors, including a null methodParams, are logged, and an empty
                // string is returned in place of the JSON.
                return JsonConvert.SerializeObject(JsonRpcController.CreateRequestDict(requestId, methodName, methodParams));
            }
            catch (Exception exception)
            {
                this.Log(string.Format("Error when preparing request string {0}", exception.Message));
                return string.Empty;
            }
        }

        /// <summary>
        /// Any Type other than NormalResponse is written under "error"; the method name is also
        /// included in the reply object.
        /// </summary>
        private static Dictionary<string, dynamic> CreateResponseDict(MethodResponse response)
        {
            Dictionary<string, dynamic> responseMessageValues = new Dictionary<string, dynamic>();

            responseMessageValues["id"] = response.Id;
            responseMessageValues["jsonrpc"] = ProtocolVersion;
            responseMessageValues["method"] = response.MethodName;

            if (response.Type == ResponseType.NormalResponse)
            {
                responseMessageValues["result"] = response.Content;
            }
            else
            {
                responseMessageValues["error"] = response.Content;
            }
            return responseMessageValues;
        }

        private string PrepareMethodResponse(MethodResponse response)
        {
            try
            {
                return JsonConvert.SerializeObject(JsonRpcController.CreateResponseDict(response));
            }
            catch (Exception exception)
            {
                this.Log(string.Format("Error when preparing response string {0}", exception.Message));
                return string.Empty;
            }
        }

        #endregion

        #region Sending data

        /// <summary>
        /// Thread-pool wrapper around SendNotification that returns its success flag.
        /// </summary>
        public async Task<bool> SendNotificationAsync(string methodName, Dictionary<string, dynamic> methodParams)
        {
            /// true for success
            bool sendSuccessfull = false;
            await Task.Run(
                async () =>
                    {
                        sendSuccessfull = await this.SendNotification(methodName, methodParams);
                    });
            return sendSuccessfull;
        }

        public async Task<bool> SendNotification(string methodName, Dictionary<string, dynamic> methodParams)
        {
            // The message has no id, so no entry is registered and no reply is awaited; the result
            // only reports whether the socket send succeeded.
            string message = this.PrepareRequestString(null, methodName, methodParams);

            if (this._basicSocketOperationsController == null && !await this.Init())
            {
                return false;
            }

            return await this._basicSocketOperationsController.Send(message);
        }

        /// <summary>
        /// Thread-pool wrapper around SendRequest; null means send failure, timeout or missing
        /// reply.
        /// </summary>
        public async Task<MethodResponse> SendRequestAsync(string methodName, Dictionary<string, dynamic> methodParams)
        {
            MethodResponse returnValue = null;
            await Task.Run(
                async () =>
                    {
                        returnValue = await this.SendRequest(methodName, methodParams);
                    });
            return returnValue;
        }

        /// <summary>
        /// MethodResponse object with Type = NormalResponse and object being IDictionary - keys: string, values - base types
        /// MethodResponse object with Type = ErrorResponse and object being IDictionary - keys: code (int), message (string), data (base types)
        /// </summary>
        /// <returns>Task with reposne or null when error</returns>
        private async Task<MethodResponse> SendRequest(string methodName, Dictionary<string, dynamic> methodParams)
        {
            string message;

            if (this._basicSocketOperationsController == null && !await this.Init())
            {
                return null;
            }
            
            // Ids come from the shared counter, so a request and a batch entry never reuse an id
            // while the counter does not wrap.
            int currentMessageId = this.UniqueId;
            message = this.PrepareRequestString(currentMessageId, methodName, methodParams);

            TaskCompletionSource<VoidTypeStruct> tcs = new TaskCompletionSource<VoidTypeStruct>();
            // The entry is registered before sending, so a reply that arrives before the wait
            // begins still finds its completion source.
            this._requestsDictionary[currentMessageId] = new Tuple<TaskCompletionSource<VoidTypeStruct>, MethodResponse>(tcs, null);

            if (await this._basicSocketOperationsController.Send(message))
            {
                try
                {
                    // TimeoutAfter's TimeoutException is caught and logged; the Item2 check below
                    // decides the outcome either way.
                    await Task.Run(() => tcs.Task).TimeoutAfter(this.RequestTimeout);
                }
                catch (TimeoutException)
                {
                    this.Log(string.Format("Timeout for request it id = {0}", currentMessageId));
                }

                // Item2 is non-null only if ProcessSingleJsonMessage stored a matching response,
                // whether an error or a normal result.
                if (this._requestsDictionary[currentMessageId].Item2 != null)
                {
                    MethodResponse response = this._requestsDictionary[currentMessageId].Item2;

                    ((IDictionary)this._requestsDictionary).Remove(currentMessageId);
                    return response;
                }

                ((IDictionary)this._requestsDictionary).Remove(currentMessageId);
                this.Log(string.Format(@"Request {0} timeout!", currentMessageId));
            }
            return null;
        }

        /// <summary>
        /// Thread-pool wrapper around SendBatchRequest that returns its flag.
        /// </summary>
        public async Task<bool> SendBatchRequestAsync(IEnumerable<BaseRemoteHandler> handlers)
        {
            /// true for success
            bool returnValue = false;
            await Task.Run(
                async () =>
                    {
                        returnValue = await this.SendBatchRequest(handlers);
                    });
            return returnValue;
        }

        /// <summary>
        /// Sends all handlers as a single JSON array. Only RemoteMethodRequestHandler entries are
        /// registered and awaited; their responses are passed to ParseResponse.
        /// </summary>
        private async Task<bool> SendBatchRequest(IEnumerable<BaseRemoteHandler> handlers)
        {
            if (this._basicSocketOperationsController != null || await this.Init())
            {
                bool returnValue = true;

                Collection<object> batchMessages = new Collection<object>();
                Collection<Tuple<int, TaskCompletionSource<VoidTypeStruct>, RemoteMethodRequestHandler>> waitingTasks =
                    new Collection<Tuple<int, TaskCompletionSource<VoidTypeStruct>, RemoteMethodRequestHandler>>();

                foreach (BaseRemoteHandler handler in handlers)
                {
                    // Every handler gets an id, including those that are not
                    // RemoteMethodRequestHandler, so they are sent with an id too; with the
                    // counter at 4 and three handlers, ids 5, 6 and 7 are used.
                    int currentMessageId = this.UniqueId;
                    
                    batchMessages.Add(JsonRpcController.CreateRequestDict(currentMessageId, handler.GetMethodName(), handler.MethodParams));

                    if (handler is RemoteMethodRequestHandler)
                    {
                        TaskCompletionSource<VoidTypeStruct> tcs = new TaskCompletionSource<VoidTypeStruct>();

                        waitingTasks.Add(
                            new Tuple<int, TaskCompletionSource<VoidTypeStruct>, RemoteMethodRequestHandler>(
                                currentMessageId,
                                tcs,
                                handler as RemoteMethodRequestHandler));

                        // Registered before the batch is sent, for the same reason as in
                        // SendRequest.
                        this._requestsDictionary[currentMessageId] = new Tuple<TaskCompletionSource<VoidTypeStruct>, MethodResponse>(tcs, null);
                    }
                }

                string message = JsonConvert.SerializeObject(batchMessages);
                if (await this._basicSocketOperationsController.Send(message))
                {
                    foreach (var waitingTask in waitingTasks)
                    {
                        try
                        {
                            // Waits run one after another, each with its own RequestTimeout, so a
                            // batch of three awaited requests can take up to three times the
                            // timeout.
                            await Task.Run(() => waitingTask.Item2.Task).TimeoutAfter(this.RequestTimeout);
                        }
                        catch (TimeoutException)
                        {
                            this.Log(string.Format("Timeout for request it id = {0}", waitingTask.Item1));
                            returnValue = false;
                            // After the first timeout, no further waits are made; responses that
                            // have already arrived for later ids are still parsed below.
                            break;
                        }
                    }
                    
                    foreach (var task in waitingTasks)
                    {
                        // After a successful send, any awaited entry without a stored response
                        // makes the result false, while the other entries are still parsed and
                        // every entry is removed.
                        if (this._requestsDictionary[task.Item1].Item2 != null)
                        {
                            task.Item3.ParseResponse(this._requestsDictionary[task.Item1].Item2);
                        }
                        else
                        {
                            returnValue = false;
                        }

                        ((IDictionary)this._requestsDictionary).Remove(task.Item1);
                    }
                }

                return returnValue;
            }

            return false;
        }

        /// <summary>
        /// Builds one response object per entry and sends them as a JSON array in one socket write.
        /// As async void, callers cannot await it or observe failures.
        /// </summary>
        private async void SendBatchMethodResponses(IEnumerable<MethodResponse> responses)
        {
            Collection<object> responseValues = new Collection<object>();
            foreach (MethodResponse response in responses)
            {
                responseValues.Add(JsonRpcController.CreateResponseDict(response));
            }

            if (this._basicSocketOperationsController == null && !await this.Init())
            {
                return;
            }
            
            string message = JsonConvert.SerializeObject(responseValues);
            await this._basicSocketOperationsController.Send(message);
        }

        /// <summary>
        /// Sends one serialized response; as async void, callers cannot await it, and a failed send
        /// is not reported.
        /// </summary>
        private async void SendMethodResponse(MethodResponse response)
        {
            string message = this.PrepareMethodResponse(response);

            if (this._basicSocketOperationsController == null && !await this.Init())
            {
                return;
            }

            await this._basicSocketOperationsController.Send(message);
        }

        #endregion
    }
}
