namespace JsonRpcRT
{
    /// <summary>
    /// Result type of the TaskCompletionSource that waits for a response.
    /// </summary>
    public struct VoidTypeStruct
    {
    }
}
