// Stand-in for the Brick Hill game client, the handler of brickhill.legacy:// addresses.
// Given brickhill.legacy://client/<token>/<ip>/<port> it connects to that server, authenticates
// (packet type 1: the token and the client version 0.3.1.0, each null-terminated, behind a
// variable-length size prefix) and prints what the server answers until it closes the connection.
// Run: node stubs/brickhill-client/client.js brickhill.legacy://client/<token>/<ip>/<port>
const net = require("net")
const zlib = require("zlib")

const match = /^brickhill\.legacy:\/\/client\/([^/]*)\/([^/]+)\/(\d+)/.exec(process.argv[2] || "")
if (!match) {
    console.error("usage: client.js brickhill.legacy://client/<token>/<ip>/<port>")
    process.exit(2)
}
const [, token, host, port] = match

// The size prefix: 1 byte below 0x80, 2 below 0x4080, 3 below 0x204080, else 4.
function writeUIntV(body) {
    const length = body.length
    let size
    if (length < 0x80) {
        size = Buffer.from([(length << 1) + 1])
    } else if (length < 0x4080) {
        size = Buffer.alloc(2)
        size.writeUInt16LE(((length - 0x80) << 2) + 2, 0)
    } else if (length < 0x204080) {
        const value = ((length - 0x4080) << 3) + 4
        size = Buffer.from([value & 0xFF, (value >> 8) & 0xFF, (value >> 16) & 0xFF])
    } else {
        size = Buffer.alloc(4)
        size.writeUInt32LE((length - 0x204080) * 8, 0)
    }
    return Buffer.concat([size, body])
}

function readUIntV(buffer) {
    if (buffer[0] & 1) return { size: buffer[0] >> 1, end: 1 }
    if (buffer[0] & 2) return { size: (buffer.readUInt16LE(0) >> 2) + 0x80, end: 2 }
    if (buffer[0] & 4) return { size: (buffer[2] << 13) + (buffer[1] << 5) + (buffer[0] >> 3) + 0x4080, end: 3 }
    return { size: buffer.readUInt32LE(0) / 8 + 0x204080, end: 4 }
}

const socket = net.connect(Number(port), host, () => {
    console.log("[client] connected to " + host + ":" + port + ", authenticating")
    socket.write(writeUIntV(Buffer.concat([Buffer.from([1]), Buffer.from(token + "\0" + "0.3.1.0" + "\0")])))
})

let pending = Buffer.alloc(0)
socket.on("data", data => {
    pending = Buffer.concat([pending, data])
    while (pending.length > 0) {
        const { size, end } = readUIntV(pending)
        if (pending.length < end + size) break
        let packet = pending.slice(end, end + size)
        pending = pending.slice(end + size)
        try { packet = zlib.inflateSync(packet) } catch (e) { }
        const text = packet.slice(1).toString("latin1").replace(/[^\x20-\x7e]+/g, " ").trim()
        console.log("[client] packet " + packet[0] + " (" + packet.length + " bytes) " + text.slice(0, 120))
    }
})
socket.on("close", () => console.log("[client] disconnected"))
socket.on("error", error => console.log("[client] " + error.message))
