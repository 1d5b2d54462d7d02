namespace JsonRpcRT
{
    /// <summary>
    /// A call received from the peer: its id, method name and raw params.
    /// </summary>
    public class MethodRequest
    {
        public int Id { get; set; }

        public string MethodName { get; set; }

        public object MethodParams { get; set; }
    }
}
