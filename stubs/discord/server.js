// Stand-in for the Discord desktop client's rich presence endpoint: listens on the discord-ipc-0
// socket, answers the handshake with READY and prints every presence it receives.
// Run: node stubs/discord/server.js
const net = require("net")
const fs = require("fs")
const path = require("path")

// The same folders DiscordRichPresence looks in, /temp last.
const dir = process.env.XDG_RUNTIME_DIR || process.env.TMPDIR || "/temp"
fs.mkdirSync(dir, { recursive: true })
const socketPath = path.join(dir, "discord-ipc-0")
if (fs.existsSync(socketPath)) fs.unlinkSync(socketPath)

function send(socket, opcode, payload) {
    const body = Buffer.from(JSON.stringify(payload))
    const header = Buffer.alloc(8)
    header.writeInt32LE(opcode, 0)
    header.writeInt32LE(body.length, 4)
    socket.write(Buffer.concat([header, body]))
}

net.createServer(socket => {
    let buffer = Buffer.alloc(0)
    socket.on("data", data => {
        buffer = Buffer.concat([buffer, data])
        while (buffer.length >= 8 && buffer.length >= 8 + buffer.readInt32LE(4)) {
            const opcode = buffer.readInt32LE(0)
            const length = buffer.readInt32LE(4)
            const message = JSON.parse(buffer.slice(8, 8 + length).toString() || "{}")
            buffer = buffer.slice(8 + length)
            if (opcode === 0) {
                console.log("Handshake from client " + message.client_id)
                send(socket, 1, { cmd: "DISPATCH", evt: "READY", data: { v: 1, config: { cdn_host: "localhost", api_endpoint: "//localhost", environment: "stand-in" }, user: { id: "1", username: "stand-in", discriminator: "0", avatar: null } } })
            } else if (opcode === 1) {
                if (message.cmd === "SET_ACTIVITY") {
                    const activity = message.args.activity || {}
                    console.log("Presence: " + activity.details + " | " + activity.state)
                }
                send(socket, 1, { cmd: message.cmd, nonce: message.nonce, evt: null, data: (message.args && message.args.activity) || null })
            } else if (opcode === 3) {
                send(socket, 4, message)
            } else if (opcode === 2) {
                socket.end()
            }
        }
    })
    socket.on("error", () => {})
}).listen(socketPath, () => console.log("Discord stand-in listening on " + socketPath))
