namespace JsonRpcRT.Example
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    using JsonRpcRT.RemoteMethodsHandling;

    public static class Program
    {
        /// <summary>
        /// One call of a batch: its operands go into MethodParams when it is built, and
        /// ParseResponse prints the answer the controller matched to this call.
        /// </summary>
        private sealed class AddHandler : RemoteMethodRequestHandler
        {
            public AddHandler(int a, int b)
            {
                this.MethodParams["a"] = a;
                this.MethodParams["b"] = b;
            }

            public override string GetMethodName()
            {
                return "add";
            }

            public override void ParseResponse(MethodResponse response)
            {
                Console.WriteLine("batch add {0} + {1}: {2} {3}", this.MethodParams["a"], this.MethodParams["b"], response.Type, response.Content);
            }
        }

        public static async Task<int> Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            string port = args.Length > 1 ? args[1] : "9090";

            JsonRpcController controller = new JsonRpcController(host, port);
            // LogEventHandler must return an EventHandler; nothing here uses that value, so null
            // is returned.
            controller.NewLog += text =>
                {
                    Console.WriteLine("log: {0}", text);
                    return null;
                };
            controller.RegisterRemoteNotificationExecutor(
                "message",
                methodParams => Console.WriteLine("server's message: {0}", methodParams));
            controller.RegisterRemoteMethodExecutor(
                "echo",
                methodParams => Task.FromResult(new MethodResponse { Type = ResponseType.NormalResponse, Content = methodParams }));

            // InitAsync gives false when the connection fails; the program then exits with code 1.
            if (!await controller.InitAsync())
            {
                Console.WriteLine("Could not connect to {0}:{1}", host, port);
                return 1;
            }

            // The result can be null; the tests show this for a request left unanswered past the
            // timeout, hence the ?. accesses.
            MethodResponse sum = await controller.SendRequestAsync("add", new Dictionary<string, dynamic> { ["a"] = 2, ["b"] = 3 });
            Console.WriteLine("add 2 + 3: {0} {1}", sum?.Type, sum?.Content);

            // If the server rejects the method, Type is ErrorResponse and Content holds the error
            // object.
            MethodResponse missing = await controller.SendRequestAsync("subtract", new Dictionary<string, dynamic>());
            Console.WriteLine("subtract: {0} {1}", missing?.Type, missing?.Content);

            bool sent = await controller.SendNotificationAsync("message", new Dictionary<string, dynamic> { ["text"] = "hello" });
            Console.WriteLine("notification sent: {0}", sent);

            // Each handler's ParseResponse gets the answer to its own call; the tests show false
            // when only some calls are answered.
            bool answered = await controller.SendBatchRequestAsync(new[] { new AddHandler(1, 2), new AddHandler(10, 20) });
            Console.WriteLine("batch answered: {0}", answered);

            // Waiting on the console keeps the process alive, so the registered executors can go
            // on answering the server.
            Console.WriteLine("Answering the server; enter a line to stop.");
            Console.ReadLine();
            return 0;
        }
    }
}
