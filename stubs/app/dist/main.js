// Stand-in for the Lornetro LLM Gateway app (app/dist/main.js), a separate Node.js server that talks
// to LLM services and is not in this repository. It does only what window.cs relies on:
// `open --print` makes sure the gateway serves and prints its address; `serve` answers /health and
// serves one page with the state line and the Stop and Disconnect buttons that the window presses.
'use strict';
const http = require('http');
const fs = require('fs');
const path = require('path');
const { spawn } = require('child_process');

const roleFile = path.join(process.env.LORNETRO_HOME || '.', 'data', 'role');
const remote = readRole() === 'remote';
// The same rule as MainForm.ServiceAnswers.
const port = remote ? 8788 : 8787;
const state = 'Running on port ' + port;

function readRole() {
  try { return fs.readFileSync(roleFile, 'utf8').trim(); } catch (error) { return ''; }
}

function answers(callback) {
  http.get({ host: '127.0.0.1', port: port, path: '/health', timeout: 1000 }, (response) => {
    response.resume();
    callback(response.statusCode === 200);
  }).on('timeout', function () { this.destroy(); }).on('error', () => callback(false));
}

// The gateway outlives the launcher and the window, so it runs detached from both.
function open() {
  let tries = 0;
  (function wait() {
    answers((ready) => {
      if (ready) { return console.log('http://localhost:' + port + '/'); }
      if (tries === 0) { spawn(process.execPath, [__filename, 'serve'], { detached: true, stdio: 'ignore' }).unref(); }
      if (++tries < 20) { return setTimeout(wait, 250); }
      console.log('The gateway did not answer on port ' + port + '.');
      process.exitCode = 1;
    });
  })();
}

const page = `<!doctype html><html><head><meta charset="utf-8"><title>Lornetro LLM Gateway</title></head>
<body><p id="state">${state}</p>
<button id="stop">Stop and Quit</button> <button id="forget"${remote ? '' : ' hidden'}>Disconnect</button>
<script>
window.lornetroRefresh = function () {
  fetch('/health').then(function (r) { return r.text(); })
    .then(function (text) { document.getElementById('state').textContent = text; });
};
document.getElementById('stop').onclick = function () {
  if (confirm('Stop Lornetro LLM Gateway and quit?')) {
    fetch('/stop', { method: 'POST' }).then(function () { location.href = 'lornetro://quit'; });
  }
};
document.getElementById('forget').onclick = function () {
  if (confirm('Disconnect from the remote gateway?')) {
    fetch('/forget', { method: 'POST' }).then(function () { location.reload(); });
  }
};
</script></body></html>`;

function serve() {
  http.createServer((request, response) => {
    const route = request.method + ' ' + request.url;
    if (route === 'GET /health') { response.end(state); }
    else if (route === 'GET /') { response.setHeader('Content-Type', 'text/html; charset=utf-8'); response.end(page); }
    else if (route === 'POST /stop') { response.end(() => process.exit(0)); }
    else if (route === 'POST /forget') { fs.rmSync(roleFile, { force: true }); response.end(); }
    else { response.statusCode = 404; response.end(); }
  }).listen(port, '127.0.0.1');
}

if (process.argv[2] === 'serve') { serve(); } else { open(); }
