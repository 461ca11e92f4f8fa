// Stand-in for the pairing server and the phone (which can't be had here): the HTTP calls of
// ServerApi.Api and the socket relay of ServerApi.SocketIO, with simulated phones that pair by
// "scanning" a pairing link and answer each relayed CTAP-BLE request. Only the tokens that
// /register handed out are taken.
// Usage: node server.js PORT [VERSION] [INSTALLER_FILE]
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const { Server } = require('socket.io');

const [port, version = '1.0.0', installer] = process.argv.slice(2);
const apps = new Map();   // token -> AppID
const codes = new Map();  // one-time pairing code -> token of the app that showed it
const phones = new Map(); // DeviceID -> { token, Model, Name, PairedTime }

const newId = (bytes) => crypto.randomBytes(bytes).toString('hex');
const hex = (text) => Buffer.from(text).toString('hex');
// A CTAP-BLE MSG frame (CMD, LEN, data) around the given data in hex.
const msg = (data) => '83' + (data.length / 2).toString(16).padStart(4, '0') + data;

// The phone's own GetInfo, sent with each answer as a MSG with status OK and the CBOR map:
// versions, extensions, the phone's AAGUID, options (a PIN is set: clientPin) and message size.
const option = (name, value) => (0x60 + name.length).toString(16) + hex(name) + value;
const phoneGetInfo = msg('00a5' + '018168' + hex('FIDO_2_0') + '02816b' + hex('hmac-secret') + '0350' + newId(16) +
  '04a5' + option('rk', 'f5') + option('up', 'f5') + option('uv', 'f5') + option('plat', 'f4') + option('clientPin', 'f5') +
  '05190800');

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
  return msg('00' + message.slice(8));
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
    if ((path === '/qrcode' || path === '/devices/last' || paired) && !apps.has(req.headers.authorization)) {
      return reply(res, 401, { Error: 'unknown token' });
    }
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
    try {
      const [status, body] = route(req, raw ? JSON.parse(raw) : {});
      reply(res, status, body);
    } catch (e) {
      reply(res, 400, { Error: `unreadable request: ${e.message}` });
    }
  });
});

const io = new Server(server);
io.on('connection', (socket) => {
  const { token, deviceId } = socket.handshake.query;
  if (!apps.has(token)) {
    console.log('socket refused: unknown token');
    return socket.disconnect(true);
  }
  console.log(`socket connected (app ${apps.get(token)}, device ${deviceId || 'none'})`);
  socket.on('request', (request, ack) => {
    // A phone receives the requests for its DeviceID when it is paired with this socket's app;
    // in OBR mode any phone does.
    const phone = request.OBRToken ? phones.size > 0 : phones.get(request.DeviceID)?.token === token;
    console.log(`request ${request.RequestID} ${request.Message} proximity ${request.ProximityID} ` +
      `channel ${request.ChannelID} ${request.OBRToken ? 'OBR ' + request.OBRToken : 'device ' + request.DeviceID}: ` +
      (phone ? 'delivered' : 'not delivered'));
    if (ack) ack(phone);
    if (phone && request.Message.slice(0, 2).toLowerCase() === '83') {
      setTimeout(() => socket.emit('response', { RequestID: request.RequestID, Data: phoneAnswer(request.Message), GetInfo: phoneGetInfo }), 300);
    }
  });
  socket.on('disconnect', () => console.log('socket disconnected'));
});

server.listen(Number(port), '127.0.0.1', () => console.log(`pairing server stand-in listening on 127.0.0.1:${port}`));
