/*
 * Handles each parsed message from the peer by turning its objects into requests, running them one
 * after another and sending back what they return. A single object is answered with a single
 * response, and an array is answered with one array of responses.
 */
namespace JsonRpcRT
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public partial class JsonRpcController
    {
        #region JSON processing

        /// <summary>
        /// Handles one message: an object, or an array (a batch) whose requests are answered together.
        /// </summary>
        private async void ProcessMessage(string message)
        {
            JToken recievedValue;
            try
            {
                // Text that is not valid JSON is logged and the whole message is dropped.
                recievedValue = JToken.Parse(message);
            }
            catch (JsonException exception)
            {
                this.Log(string.Format("Recieved wrong JSON, skipping it. {0}", exception.Message));
                return;
            }

            Collection<MethodRequest> requests = new Collection<MethodRequest>();
            // Each element of an array is handled as its own message, and a lone value is wrapped
            // so both cases share one loop; OfType skips elements that are not objects.
            IEnumerable<JToken> singleValues = recievedValue is JArray ? recievedValue.Children() : new[] { recievedValue };
            foreach (JObject singleValue in singleValues.OfType<JObject>())
            {
                MethodRequest request = this.ProcessSingleJsonMessage(singleValue);
                // Only values that yield a MethodRequest are executed.
                if (request != null)
                    requests.Add(request);
            }

            Collection<MethodResponse> responses = new Collection<MethodResponse>();
            foreach (MethodRequest request in requests)
            {
                // Requests are awaited in turn, so the responses keep the order of the requests. A
                // null response adds nothing.
                MethodResponse response = await this.ExecuteRemoteMethod(request);
                if (response != null)
                    responses.Add(response);
            }

            // Nothing is sent when no response was produced, for example for an empty array.
            if (responses.Count == 0)
                return;

            // The reply takes the shape of the message: an array gets an array, even with one
            // response, and an object can have produced at most one response.
            if (recievedValue is JArray)
                this.SendBatchMethodResponses(responses);
            else
                this.SendMethodResponse(responses[0]);
        }

        #endregion
    }
}
