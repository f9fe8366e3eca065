// Socket.IO server of SocketIOTests, on the real npm socket.io: node server.js TOKEN prints its port on 127.0.0.1.
// It refuses a wrong token (auth and Authorization header), emits "hello", answers "echo" with "echoed", and on
// "silence" blocks for the given ms (no pings). Small ping times, so that the tests outlive a few of them.
const http = require("http").createServer();
const io = new (require("socket.io").Server)(http, { pingInterval: 300, pingTimeout: 300 });
const token = process.argv[2];
io.use((socket, next) =>
  socket.handshake.auth.token === token && socket.handshake.headers.authorization === "Bearer " + token
    ? next() : next(new Error("bad token")));
io.on("connection", (socket) => {
  socket.emit("hello", "world", 1);
  socket.on("echo", (...args) => socket.emit("echoed", ...args));
  socket.on("silence", (ms) => Atomics.wait(new Int32Array(new SharedArrayBuffer(4)), 0, 0, ms));
});
http.listen(0, "127.0.0.1", () => console.log("port " + http.address().port));
process.stdin.on("end", () => process.exit()).resume();
