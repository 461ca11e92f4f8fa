// Stand-in for the pairing server and the phone (which can't be had here): the HTTP calls of
// ServerApi.Api and the socket relay of ServerApi.SocketIO, with simulated phones that pair by
// "scanning" a pairing link and answer each relayed CTAP-BLE request.
// Usage: node server.js PORT [VERSION] [INSTALLER_FILE]
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const { Server } = require('socket.io');

const [port, version = '1.0.0', installer] = process.argv.slice(2);
const apps = new Map();   // token -> AppID
const codes = new Map();  // one-time pairing code -> token of the app that showed it
const phones = new Map(); // DeviceID -> { token, Model, Name, PairedTime }
const feedback = [];

const newId = (bytes) => crypto.randomBytes(bytes).toString('hex');

function reply(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(body === undefined ? '' : JSON.stringify(body));
}

function lastPhoneOf(token) {
  let last = null;
  for (const [id, phone] of phones) {
    if (phone.token === token && (!last || phone.PairedTime >= last.PairedTime)) {
      last = { Id: id, Model: phone.Model, Name: phone.Name, PairedTime: phone.PairedTime };
    }
  }
  return last;
}

// The phone's answer to a CTAP-BLE MSG request (CMD, LEN, subcommand, CBOR parameters):
// a MSG with status OK followed by the request's CBOR parameters.
function phoneAnswer(message) {
  const data = '00' + message.slice(8);
  return '83' + (data.length / 2).toString(16).padStart(4, '0') + data;
}

const routes = {
  'POST /register': (req, body) => {
    const token = newId(16);
    const appId = newId(8);
    apps.set(token, appId);
    console.log(`registered app ${appId} (version ${body.AppVersion})`);
    return [200, { AppID: appId, Token: token }];
  },
  'POST /qrcode': (req) => {
    const code = newId(8);
    codes.set(code, req.headers.authorization);
    return [200, { Link: `http://127.0.0.1:${port}/pair?code=${code}` }];
  },
  'POST /phone/scan': (req, body) => {
    const code = new URL(body.Link).searchParams.get('code');
    if (!codes.has(code)) return [404, { Error: 'unknown or used pairing code' }];
    const deviceId = newId(8);
    phones.set(deviceId, { token: codes.get(code), Model: body.Model, Name: body.Name, PairedTime: new Date().toISOString() });
    codes.delete(code);
    console.log(`phone ${body.Model} paired as ${deviceId}`);
    return [200, { DeviceID: deviceId }];
  },
  'POST /phone/unpair': (req, body) => {
    phones.delete(body.DeviceID);
    console.log(`phone ${body.DeviceID} unpaired`);
    return [200, {}];
  },
  'GET /devices/last': (req) => {
    const last = lastPhoneOf(req.headers.authorization);
    return last ? [200, last] : [200, undefined];
  },
  'GET /version': () => [200, { Version: version }],
  'POST /feedback': (req, body) => {
    feedback.push(body);
    console.log(`feedback stored: ${JSON.stringify(body)}`);
    return [200, {}];
  },
};

const server = http.createServer((req, res) => {
  let raw = '';
  req.on('data', (chunk) => (raw += chunk));
  req.on('end', () => {
    const path = req.url.split('?')[0];
    const paired = path.match(/^\/devices\/([^/]+)\/paired$/);
    if (req.method === 'GET' && paired) {
      const phone = phones.get(decodeURIComponent(paired[1]));
      return reply(res, 200, { Paired: !!phone && phone.token === req.headers.authorization });
    }
    if (req.method === 'GET' && path === '/installer' && installer) {
      res.writeHead(200, { 'Content-Type': 'application/octet-stream' });
      return res.end(fs.readFileSync(installer));
    }
    const route = routes[`${req.method} ${path}`];
    if (!route) return reply(res, 404, { Error: 'not found' });
    const [status, body] = route(req, raw ? JSON.parse(raw) : {});
    reply(res, status, body);
  });
});

const io = new Server(server);
io.on('connection', (socket) => {
  const { token, deviceId } = socket.handshake.query;
  console.log(`socket connected (app ${apps.get(token)}, device ${deviceId || 'none'})`);
  socket.on('request', (request, ack) => {
    // A paired phone receives requests for its DeviceID; in OBR mode any phone does.
    const phone = request.OBRToken ? phones.size > 0 : phones.has(request.DeviceID);
    console.log(`request ${request.RequestID} ${request.Message} proximity ${request.ProximityID} ` +
      `channel ${request.ChannelID} ${request.OBRToken ? 'OBR ' + request.OBRToken : 'device ' + request.DeviceID}: ` +
      (phone ? 'delivered' : 'not delivered'));
    if (ack) ack(phone);
    if (phone && request.Message.slice(0, 2).toLowerCase() === '83') {
      setTimeout(() => socket.emit('response', { RequestID: request.RequestID, Data: phoneAnswer(request.Message), GetInfo: '' }), 300);
    }
  });
  socket.on('disconnect', () => console.log('socket disconnected'));
});

server.listen(Number(port), '127.0.0.1', () => console.log(`pairing server stand-in listening on 127.0.0.1:${port}`));
