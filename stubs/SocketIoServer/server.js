// Stand-in for the platform's socket.io server of the two IM channels (main "/" and invoice output
// "/output-client"). It keeps the connected clients, hands a command to a client over the "command" event and
// keeps its ack, and tells an output client that another assistant has taken its invoicing point when a second one
// connects with the same taxpayer and device code. Controlled over HTTP on the same port:
//   GET /clients                          connected clients {id, nsp, token, nsrsbh, skpbh}
//   POST /emit {nsp, skpbh, command}      sends the command to that client, answers {ack} (504 without ack in 10 s)
//   GET /acks                             every ack received {nsp, skpbh, command, ack}
// Usage: node server.js [port]   (prints "listening <port>")
'use strict';
const http = require('http');

const port = parseInt(process.argv[2] || process.env.PORT || '0', 10);
const server = http.createServer(control);
const io = require('socket.io')(server, { serveClient: false });
const clients = [];
const acks = [];
let seq = 0;

function send(client, command) {
  return new Promise(resolve => {
    const timer = setTimeout(() => resolve(undefined), 10000);
    client.socket.emit('command', JSON.stringify(command), ack => {
      clearTimeout(timer);
      acks.push({ nsp: client.nsp, skpbh: client.skpbh, command, ack });
      resolve(ack);
    });
  });
}

['/', '/output-client'].forEach(nsp => {
  io.of(nsp).on('connection', socket => {
    const q = socket.handshake.query;
    if (!q.token) {
      socket.disconnect(true);
      return;
    }
    const client = { id: socket.id, nsp, token: q.token, nsrsbh: q.nsrsbh, skpbh: q.skpbh, socket };
    if (nsp === '/output-client') {
      clients.filter(c => c.nsp === nsp && c.nsrsbh === q.nsrsbh && c.skpbh === q.skpbh).forEach(c => {
        const id = String(++seq);
        send(c, { context: { id, messageType: 'client-hand-reponse' }, messageType: 'client-hand-reponse', data: { skpbh: q.skpbh } });
      });
    }
    clients.push(client);
    socket.on('disconnect', () => clients.splice(clients.indexOf(client), 1));
  });
});

// Every connection also joins "/" on the server; a "/" socket is a main-channel client only when its connection
// joined no other namespace.
function channels() {
  return clients.filter(c => c.nsp !== '/' || Object.keys(c.socket.client.nsps).every(n => n === '/'));
}

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

function control(req, res) {
  if (req.method === 'GET' && req.url === '/clients') {
    return reply(res, 200, channels().map(({ id, nsp, token, nsrsbh, skpbh }) => ({ id, nsp, token, nsrsbh, skpbh })));
  }
  if (req.method === 'GET' && req.url === '/acks') {
    return reply(res, 200, acks);
  }
  if (req.method === 'POST' && req.url === '/emit') {
    let body = '';
    req.on('data', chunk => { body += chunk; });
    req.on('end', () => {
      let msg;
      try {
        msg = JSON.parse(body);
      } catch (e) {
        return reply(res, 400, { error: e.message });
      }
      const client = channels().find(c => c.nsp === (msg.nsp || '/') && (!msg.skpbh || c.skpbh === msg.skpbh));
      if (!client) {
        return reply(res, 404, { error: 'no client' });
      }
      send(client, msg.command).then(ack => (ack === undefined ? reply(res, 504, { error: 'no ack' }) : reply(res, 200, { ack })));
    });
    return;
  }
  reply(res, 404, { error: 'not found' });
}

server.listen(port, '127.0.0.1', () => console.log('listening ' + server.address().port));
