namespace JsonRpcRT.RemoteMethodsHandling
{
    /// <summary>
    /// A batch call that waits for its answer; ParseResponse gets it.
    /// </summary>
    public abstract class RemoteMethodRequestHandler : BaseRemoteHandler
    {
        /// <summary>
        /// Gets the answer whose id matches this call, whatever the answer order.
        /// </summary>
        public abstract void ParseResponse(MethodResponse response);
    }
}
