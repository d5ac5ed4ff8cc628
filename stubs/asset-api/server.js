// Stand-in for the asset web API that web models (+MODEL ids, /loadmodel) are fetched from.
// It answers the two endpoints the editor calls from a folder of files named by model id:
//   GET /v1/assets/getPoly/1/<id>  ->  [{"mesh": "asset://<id>.obj", "texture": "asset://<id>.png"}]
//   GET /v1/assets/get/<file>      ->  that file (OBJ text or image bytes)
// Run: node stubs/asset-api/server.js [folder] [port]   (defaults: the assets folder beside it, 8089)
const http = require("http")
const fs = require("fs")
const path = require("path")

const folder = path.resolve(process.argv[2] || path.join(__dirname, "assets"))
const port = Number(process.argv[3] || 8089)

http.createServer((req, res) => {
    console.log(req.method + " " + req.url)
    let match = req.url.match(/^\/v1\/assets\/getPoly\/1\/([\w-]+)$/)
    if (match && fs.existsSync(path.join(folder, match[1] + ".obj"))) {
        res.writeHead(200, { "Content-Type": "application/json" })
        return res.end(JSON.stringify([{ mesh: "asset://" + match[1] + ".obj", texture: "asset://" + match[1] + ".png" }]))
    }
    match = req.url.match(/^\/v1\/assets\/get\/([\w.-]+)$/)
    if (match && fs.existsSync(path.join(folder, match[1]))) {
        res.writeHead(200)
        return res.end(fs.readFileSync(path.join(folder, match[1])))
    }
    res.writeHead(404, { "Content-Type": "application/json" })
    res.end(JSON.stringify({ error: { message: "Not found" } }))
}).listen(port, "127.0.0.1", () => console.log("Asset API stand-in on http://127.0.0.1:" + port + " serving " + folder))
