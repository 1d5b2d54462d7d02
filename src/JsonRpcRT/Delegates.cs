/*
 * Delegate types for the controller's log, connection and data events, and for the executors that
 * answer a peer's requests asynchronously or handle its notifications.
 */
namespace JsonRpcRT
{
    using System;
    using System.Threading.Tasks;

    public delegate EventHandler LogEventHandler(string text);

    public delegate void ConnectedEventHandler();

    public delegate void DisconnectedEventHandler();

    public delegate void RecievedDataEventHandler(string data);

    public delegate void SentDataEventHandler(string data);

    public delegate Task<MethodResponse> RemoteMethodExecutionEventHandler(object methodParams);

    public delegate void RemoteNotificationExecutionEventHandler(object methodParams);
}
