// Stand-in for the Sales Room server that SalesRoomLauncher starts as `node sales-room-server.js`
// from its own folder. The real server is not part of this project: this replacement serves only
// what the launcher calls, on port 3300: GET /api/network, POST /api/tunnel/start[?force=1] and a
// plain page at / (with ?openShare=1 it shows the LAN and mobile links). When cloudflared.exe stands
// beside it, it runs it as the mobile tunnel and keeps its https address in tunnel-url.txt.
const http = require('http');
const os = require('os');
const fs = require('fs');
const path = require('path');
const { spawn } = require('child_process');

const PORT = 3300;
const cloudflaredPath = path.join(__dirname, 'cloudflared.exe');
const tunnelFile = path.join(__dirname, 'tunnel-url.txt');
let tunnel = null;
let tunnelUrl = null;

function primaryLocalUrl() {
  for (const addresses of Object.values(os.networkInterfaces())) {
    for (const a of addresses) {
      if (a.family === 'IPv4' && !a.internal) return 'http://' + a.address + ':' + PORT;
    }
  }
  return null;
}

function startTunnel(force) {
  if (!fs.existsSync(cloudflaredPath) || (tunnel && !force)) return;
  if (tunnel) tunnel.kill();
  tunnelUrl = null;
  fs.rmSync(tunnelFile, { force: true });
  const child = spawn(cloudflaredPath, ['tunnel', '--url', 'http://localhost:' + PORT]);
  tunnel = child;
  const readUrl = (chunk) => {
    const found = /https:\/\/[^\s|]+/.exec(chunk.toString());
    if (found && tunnel === child && !tunnelUrl) {
      tunnelUrl = found[0];
      fs.writeFileSync(tunnelFile, tunnelUrl);
    }
  };
  child.stdout.on('data', readUrl);
  child.stderr.on('data', readUrl);
  child.on('exit', () => {
    if (tunnel === child) tunnel = tunnelUrl = null;
  });
}

function sharePage(showShare) {
  const lan = primaryLocalUrl() || 'http://localhost:' + PORT;
  const links = showShare
    ? `<h2>Share</h2><p>LAN (Wi-Fi): <a href="${lan}">${lan}</a></p>` +
      (tunnelUrl ? `<p>Mobile: <a href="${tunnelUrl}">${tunnelUrl}</a></p>`
                 : '<meta http-equiv="refresh" content="2"><p>Mobile: waiting for the tunnel...</p>')
    : '';
  return `<!doctype html><meta charset="utf-8"><title>Sales Room</title>` +
    `<h1>Sales Room server (stand-in) is running on port ${PORT}</h1>${links}`;
}

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://localhost');
  if (req.method === 'GET' && url.pathname === '/api/network') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ tunnelUrl, primaryLocalUrl: primaryLocalUrl() }));
  } else if (req.method === 'POST' && url.pathname === '/api/tunnel/start') {
    startTunnel(url.searchParams.get('force') === '1');
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ started: tunnel !== null }));
  } else if (req.method === 'GET' && url.pathname === '/') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(sharePage(url.searchParams.get('openShare') === '1'));
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(PORT, () => startTunnel(false));
