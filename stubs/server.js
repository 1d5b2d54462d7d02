// Stand-in for the JSON-RPC 2.0 server that the library's users connect to: a TCP server on the
// npm package jayson, on 127.0.0.1 at the port given as the argument (9090 when none), with one
// method, add, that sums the params a and b. It prints each message that it receives.
const jayson = require('jayson');

const port = Number(process.argv[2] || 9090);

const server = new jayson.Server({
  add: (params, callback) => callback(null, params.a + params.b)
});

const tcpServer = server.tcp();
tcpServer.on('connection', socket => socket.on('data', data => console.log(`received: ${data}`)));
tcpServer.listen(port, '127.0.0.1', () => console.log(`JSON-RPC server on 127.0.0.1:${port}`));
