// Plain stand-in of the Kortex configuration server, for tests and local runs: answers the client-credentials token
// and the bootstrap configuration of a client id and environment from the JSON file it is given. Not the real service.
// Usage: node server.js PORT CONFIG.json   (file: { "clients": { "<clientId>": { "secret", "environments": { "<env>": {...} } } } })
const http = require('http');
const fs = require('fs');
const crypto = require('crypto');

const port = Number(process.argv[2] || process.env.KORTEX_PORT || 8099);
const file = process.argv[3] || `${__dirname}/bootstrap.json`;
const tokens = new Map();

function send(res, status, body) {
  res.writeHead(status, { 'Content-Type': 'application/json' });
  res.end(JSON.stringify(body));
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const clients = JSON.parse(fs.readFileSync(file, 'utf8')).clients || {};
    const url = new URL(req.url, 'http://localhost');
    if (req.method === 'POST' && url.pathname === '/api/auth/token') {
      let request = {};
      try { request = JSON.parse(body); } catch { return send(res, 400, { error: 'invalid_request' }); }
      const client = clients[request.clientId];
      if (request.grantType !== 'client_credentials' || !client || client.secret !== request.clientSecret)
        return send(res, 401, { error: 'invalid_client' });
      const token = crypto.randomBytes(24).toString('hex');
      tokens.set(token, request.clientId);
      return send(res, 200, { accessToken: token, tokenType: 'Bearer', expiresIn: 3600 });
    }
    const match = url.pathname.match(/^\/api\/configuration\/bootstrap\/([^/]+)$/);
    if (req.method === 'GET' && match) {
      const clientId = decodeURIComponent(match[1]);
      const token = (req.headers.authorization || '').replace(/^Bearer /, '');
      if (tokens.get(token) !== clientId) return send(res, 401, { error: 'invalid_token' });
      const configuration = (clients[clientId].environments || {})[url.searchParams.get('environment') || 'development'];
      return configuration ? send(res, 200, configuration) : send(res, 404, { error: 'no_configuration' });
    }
    send(res, 404, { error: 'not_found' });
  });
}).listen(port, '127.0.0.1', () => console.log(`kortex stand-in listening on 127.0.0.1:${port}`));
