namespace JsonRpcRT.RemoteMethodsHandling
{
    using System.Collections.Generic;

    /// <summary>
    /// One method call of a batch sent with JsonRpcController.SendBatchRequestAsync.
    /// </summary>
    public abstract class BaseRemoteHandler
    {
        /// <summary>
        /// Sent as the call's params; each key becomes a member name.
        /// </summary>
        public Dictionary<string, dynamic> MethodParams { get; set; } = new Dictionary<string, dynamic>();

        public abstract string GetMethodName();
    }
}
