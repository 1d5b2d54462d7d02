namespace JsonRpcRT
{
    /// <summary>
    /// Tells whether a MethodResponse's Content is a result or an error object.
    /// </summary>
    public enum ResponseType
    {
        NormalResponse,
        ErrorResponse
    }
}
