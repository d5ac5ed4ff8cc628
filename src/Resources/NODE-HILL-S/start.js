// Starts this folder's map (maps/mainmap.brk) on a node-hill server in local mode: it listens on
// this machine only, needs no host key, and lets any token join.
require("node-hill").startServer({
    local: true,
    port: 42480,
    mapDirectory: "./maps/",
    map: "mainmap.brk",
    scripts: "./user_scripts"
})
