namespace JsonRpcRT
{
    public class MethodResponse
    {
        public int Id { get; set; }

        public string MethodName { get; set; }

        /// <summary>
        /// NormalResponse goes out under "result", ErrorResponse under "error".
        /// </summary>
        public ResponseType Type { get; set; }

        /// <summary>
        /// The result of a NormalResponse, the error object of an ErrorResponse.
        /// </summary>
        public object Content { get; set; }
    }
}
