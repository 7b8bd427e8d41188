// Plain stand-in of the Keycloak sign-in server for tests and local runs: token endpoint and the admin calls KeycloakService makes, kept in memory. Not a sign-in server.
// Usage: node server.js [PORT] [CLIENTS.json]   (PORT defaults to 8098; listens on 127.0.0.1 only)
// CLIENTS.json (optional): { "clients": { "<clientId>": "<secret>" }, "accessTokenLifespan": 300, "refreshTokenLifespan": 1800 };
// without it the client of appsettings.json ("torrozo-services" / "local-keycloak-secret") is known. Any realm name works;
// each realm starts empty. Served, as Keycloak answers them:
//   POST /realms/{realm}/protocol/openid-connect/token   grant_type password | client_credentials | refresh_token
//   under /admin/realms/{realm} (Bearer token of a client_credentials grant):
//   GET/POST /users (?username= is a case-insensitive "contains" match unless &exact=true), PUT/DELETE /users/{id},
//   PUT /users/{id}/reset-password, GET /users/{id}/groups, PUT /users/{id}/groups/{gid},
//   GET/POST/DELETE /users/{id}/role-mappings/realm, GET/POST /groups, GET/POST /groups/{id}/children,
//   PUT/DELETE /groups/{id}, GET /roles/{name} (404 for a role the realm does not have).
// Each realm starts with the realm roles an operator sets up for the platform (CLIENTS.json "realmRoles" replaces them).
// Usernames are unique per realm (e-mails may repeat: the consumer scheme oe+{merchant}+{email} needs it); sign-in is by username.
const http = require('http');
const fs = require('fs');
const crypto = require('crypto');

const port = Number(process.argv[2] || 8098);
const config = process.argv[3] ? JSON.parse(fs.readFileSync(process.argv[3], 'utf8')) : {};
const clients = config.clients || { 'torrozo-services': 'local-keycloak-secret' };
const accessLifespan = config.accessTokenLifespan || 300;
const refreshLifespan = config.refreshTokenLifespan || 1800;
const signingKey = crypto.randomBytes(32); // HS256 key of this process; nobody verifies the tokens but this server
const realms = new Map();
const realmRoles = config.realmRoles || ['customer', 'sales_operator', 'customer_operator', 'marketing_operator', 'inventory_operator',
  'website_operator', 'finance_operator', 'sales_admin', 'customer_admin', 'marketing_admin', 'inventory_admin', 'website_admin',
  'finance_admin', 'merchant_admin', 'owner', 'support', 'administrator', 'super_admin'];

function realmOf(name) {
  if (!realms.has(name))
    realms.set(name, { id: crypto.randomUUID(), users: new Map(), groups: new Map(), sessions: new Map(),
      roles: new Map(realmRoles.map(name => { const id = crypto.randomUUID(); return [id, { id, name, description: '' }]; })) });
  return realms.get(name);
}

const b64url = data => Buffer.from(data).toString('base64url');

function sign(payload) {
  const head = b64url(JSON.stringify({ alg: 'HS256', typ: 'JWT', kid: 'stand-in' })) + '.' + b64url(JSON.stringify(payload));
  return head + '.' + crypto.createHmac('sha256', signingKey).update(head).digest('base64url');
}

function verify(token) {
  const parts = (token || '').split('.');
  if (parts.length !== 3) return null;
  const expected = crypto.createHmac('sha256', signingKey).update(parts[0] + '.' + parts[1]).digest('base64url');
  if (expected !== parts[2]) return null;
  const payload = JSON.parse(Buffer.from(parts[1], 'base64url').toString('utf8'));
  return payload.exp * 1000 > Date.now() ? payload : null;
}

function send(res, status, body, headers = {}) {
  if (body === undefined) { res.writeHead(status, headers); return res.end(); }
  res.writeHead(status, { 'Content-Type': 'application/json', ...headers });
  res.end(JSON.stringify(body));
}

// ---- token endpoint ----

function issueTokens(res, realmName, issuer, clientId, scope, user) {
  const realm = realmOf(realmName);
  const now = Math.floor(Date.now() / 1000);
  const sessionId = crypto.randomUUID();
  const subject = user ? user.id : 'service-account-' + clientId;
  const access = {
    exp: now + accessLifespan, iat: now, jti: crypto.randomUUID(), iss: issuer, aud: 'account', sub: subject, typ: 'Bearer',
    azp: clientId, sid: sessionId, scope, preferred_username: user ? user.username : 'service-account-' + clientId,
    realm_access: { roles: user ? [...user.roles].map(id => realm.roles.get(id)?.name).filter(Boolean) : [] },
    service_account: !user
  };
  if (user) Object.assign(access, {
    email: user.email, email_verified: user.emailVerified, given_name: user.firstName, family_name: user.lastName,
    name: [user.firstName, user.lastName].filter(Boolean).join(' ')
  });
  const answer = { access_token: sign(access), expires_in: accessLifespan, refresh_expires_in: 0, token_type: 'Bearer', 'not-before-policy': 0, scope };
  if (user) { // Keycloak gives no refresh token for client credentials
    const refresh = sign({ exp: now + refreshLifespan, iat: now, jti: crypto.randomUUID(), iss: issuer, sub: user.id, typ: 'Refresh', azp: clientId, sid: sessionId, scope });
    realm.sessions.set(refresh, { userId: user.id, clientId, scope, expires: (now + refreshLifespan) * 1000 });
    Object.assign(answer, { refresh_token: refresh, refresh_expires_in: refreshLifespan, session_state: sessionId });
  }
  send(res, 200, answer);
}

function token(req, res, realmName, body) {
  const form = new URLSearchParams(body);
  const clientId = form.get('client_id');
  const issuer = `http://${req.headers.host}/realms/${realmName}`;
  if (!clientId || !(clientId in clients) || clients[clientId] !== form.get('client_secret'))
    return send(res, 401, { error: 'unauthorized_client', error_description: 'Invalid client or Invalid client credentials' });
  const realm = realmOf(realmName);
  const scope = form.get('scope') || 'profile email';
  switch (form.get('grant_type')) {
    case 'client_credentials':
      return issueTokens(res, realmName, issuer, clientId, scope, null);
    case 'password': {
      const name = (form.get('username') || '').toLowerCase();
      const user = [...realm.users.values()].find(u => u.username === name);
      if (!user || !user.enabled || user.password == null || user.password !== form.get('password'))
        return send(res, 401, { error: 'invalid_grant', error_description: 'Invalid user credentials' });
      return issueTokens(res, realmName, issuer, clientId, scope, user);
    }
    case 'refresh_token': {
      const session = realm.sessions.get(form.get('refresh_token') || '');
      if (!session || session.expires < Date.now())
        return send(res, 400, { error: 'invalid_grant', error_description: 'Invalid refresh token' });
      if (session.clientId !== clientId)
        return send(res, 400, { error: 'invalid_grant', error_description: "Invalid refresh token. Token client and authorized client don't match" });
      const user = realm.users.get(session.userId);
      if (!user || !user.enabled)
        return send(res, 400, { error: 'invalid_grant', error_description: 'Session not active' });
      return issueTokens(res, realmName, issuer, clientId, session.scope, user);
    }
    default:
      return send(res, 400, { error: 'unsupported_grant_type', error_description: 'Unsupported grant_type' });
  }
}

// ---- admin REST ----

const userView = u => ({
  id: u.id, createdTimestamp: u.createdTimestamp, username: u.username, enabled: u.enabled, emailVerified: u.emailVerified,
  firstName: u.firstName, lastName: u.lastName, email: u.email, attributes: u.attributes
});

function groupPath(realm, group) {
  return (group.parentId ? groupPath(realm, realm.groups.get(group.parentId)) : '') + '/' + group.name;
}

const groupView = (realm, g) => ({
  id: g.id, name: g.name, path: groupPath(realm, g), ...(g.parentId ? { parentId: g.parentId } : {}),
  subGroupCount: [...realm.groups.values()].filter(c => c.parentId === g.id).length, attributes: {}, realmRoles: [], clientRoles: {}
});

const roleView = (realm, r) => ({ id: r.id, name: r.name, description: r.description, composite: false, clientRole: false, containerId: realm.id });

// Keycloak keeps attributes as lists of strings and takes a single string too
const attributesOf = attributes => Object.fromEntries(Object.entries(attributes || {})
  .map(([key, value]) => [key, (Array.isArray(value) ? value : [value]).map(String)]));

const byName = (a, b) => a.name.localeCompare(b.name);

function parse(body) {
  if (!body) return {};
  return JSON.parse(body);
}

function createGroup(res, realm, base, parentId, body) {
  const name = parse(body).name;
  if (!name) return send(res, 400, { errorMessage: 'Group name is missing' });
  if ([...realm.groups.values()].some(g => (g.parentId || null) === parentId && g.name === name))
    return send(res, 409, { errorMessage: parentId ? `Sibling group named '${name}' already exists.` : `Top level group named '${name}' already exists.` });
  const group = { id: crypto.randomUUID(), name, parentId };
  realm.groups.set(group.id, group);
  send(res, 201, parentId ? groupView(realm, group) : undefined, { Location: `${base}/groups/${group.id}` });
}

function deleteGroup(realm, id) {
  for (const child of [...realm.groups.values()].filter(g => g.parentId === id)) deleteGroup(realm, child.id);
  realm.groups.delete(id);
  for (const user of realm.users.values()) user.groups.delete(id);
}

// Resolves role representations as Keycloak does: by name, and the id must agree when one is given
function rolesOf(realm, body) {
  const found = [];
  for (const rep of parse(body)) {
    const role = [...realm.roles.values()].find(r => r.name === rep.name);
    if (!role || (rep.id && rep.id !== role.id)) return null;
    found.push(role);
  }
  return found;
}

function admin(req, res, realmName, path, url, body) {
  const caller = verify((req.headers.authorization || '').replace(/^Bearer /, ''));
  if (!caller || !caller.iss.endsWith(`/realms/${realmName}`)) return send(res, 401, { error: 'HTTP 401 Unauthorized' });
  if (!caller.service_account) return send(res, 403, { error: 'HTTP 403 Forbidden' });
  const realm = realmOf(realmName);
  const base = `http://${req.headers.host}/admin/realms/${realmName}`;
  const m = req.method;
  const seg = path.split('/').filter(Boolean).map(decodeURIComponent);

  if (seg[0] === 'users') {
    if (seg.length === 1 && m === 'GET') {
      const name = (url.searchParams.get('username') || '').toLowerCase();
      const exact = url.searchParams.get('exact') === 'true';
      const users = [...realm.users.values()].filter(u => !name || (exact ? u.username === name : u.username.includes(name)))
        .sort((a, b) => a.username.localeCompare(b.username));
      return send(res, 200, users.slice(0, Number(url.searchParams.get('max') || 100)).map(userView));
    }
    if (seg.length === 1 && m === 'POST') {
      const rep = parse(body);
      const username = (rep.username || '').toLowerCase();
      if (!username) return send(res, 400, { errorMessage: 'User name is missing' });
      if ([...realm.users.values()].some(u => u.username === username))
        return send(res, 409, { errorMessage: 'User exists with same username' });
      const password = (rep.credentials || []).find(c => c.type === 'password');
      const user = {
        id: crypto.randomUUID(), createdTimestamp: Date.now(), username, enabled: rep.enabled === true,
        emailVerified: rep.emailVerified === true, firstName: rep.firstName, lastName: rep.lastName,
        email: rep.email ? rep.email.toLowerCase() : undefined, attributes: attributesOf(rep.attributes),
        password: password ? password.value : null, groups: new Set(), roles: new Set()
      };
      realm.users.set(user.id, user);
      return send(res, 201, undefined, { Location: `${base}/users/${user.id}` });
    }
    const user = realm.users.get(seg[1]);
    if (!user) return send(res, 404, { error: 'User not found' });
    if (seg.length === 2 && m === 'PUT') {
      const rep = parse(body);
      for (const key of ['firstName', 'lastName', 'enabled', 'emailVerified']) if (rep[key] !== undefined) user[key] = rep[key];
      if (rep.email !== undefined) user.email = rep.email ? rep.email.toLowerCase() : undefined;
      if (rep.attributes !== undefined) user.attributes = attributesOf(rep.attributes);
      return send(res, 204);
    }
    if (seg.length === 2 && m === 'DELETE') {
      realm.users.delete(user.id);
      for (const [token, session] of realm.sessions) if (session.userId === user.id) realm.sessions.delete(token);
      return send(res, 204);
    }
    if (seg.length === 3 && seg[2] === 'reset-password' && m === 'PUT') {
      const rep = parse(body);
      if (!rep.value) return send(res, 400, { error: 'invalid_request', error_description: 'Password must not be empty' });
      user.password = rep.value;
      return send(res, 204);
    }
    if (seg[2] === 'groups' && seg.length === 3 && m === 'GET')
      return send(res, 200, [...user.groups].map(id => realm.groups.get(id)).sort(byName).map(g => groupView(realm, g)));
    if (seg[2] === 'groups' && seg.length === 4 && m === 'PUT') {
      if (!realm.groups.has(seg[3])) return send(res, 404, { error: 'Could not find group by id' });
      user.groups.add(seg[3]);
      return send(res, 204);
    }
    if (seg[2] === 'role-mappings' && seg[3] === 'realm' && seg.length === 4) {
      if (m === 'GET')
        return send(res, 200, [...user.roles].map(id => realm.roles.get(id)).sort(byName).map(r => roleView(realm, r)));
      if (m === 'POST' || m === 'DELETE') {
        const roles = rolesOf(realm, body);
        if (!roles) return send(res, 404, { error: 'Role not found' });
        for (const role of roles) m === 'POST' ? user.roles.add(role.id) : user.roles.delete(role.id);
        return send(res, 204);
      }
    }
  }

  if (seg[0] === 'groups') {
    if (seg.length === 1 && m === 'GET')
      return send(res, 200, [...realm.groups.values()].filter(g => !g.parentId).sort(byName).map(g => groupView(realm, g)));
    if (seg.length === 1 && m === 'POST') return createGroup(res, realm, base, null, body);
    const group = realm.groups.get(seg[1]);
    if (!group) return send(res, 404, { error: 'Could not find group by id' });
    if (seg.length === 3 && seg[2] === 'children' && m === 'GET')
      return send(res, 200, [...realm.groups.values()].filter(g => g.parentId === group.id).sort(byName).map(g => groupView(realm, g)));
    if (seg.length === 3 && seg[2] === 'children' && m === 'POST') return createGroup(res, realm, base, group.id, body);
    if (seg.length === 2 && m === 'PUT') {
      const name = parse(body).name;
      if (name && [...realm.groups.values()].some(g => g.id !== group.id && (g.parentId || null) === (group.parentId || null) && g.name === name))
        return send(res, 409, { errorMessage: `Sibling group named '${name}' already exists.` });
      if (name) group.name = name;
      return send(res, 204);
    }
    if (seg.length === 2 && m === 'DELETE') { deleteGroup(realm, group.id); return send(res, 204); }
  }

  if (seg[0] === 'roles' && seg.length === 2 && m === 'GET') {
    const role = [...realm.roles.values()].find(r => r.name === seg[1]);
    return role ? send(res, 200, roleView(realm, role)) : send(res, 404, { error: 'Could not find role' });
  }

  send(res, 404, { error: 'HTTP 404 Not Found' });
}

http.createServer((req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const url = new URL(req.url, 'http://localhost');
    try {
      let match = url.pathname.match(/^\/realms\/([^/]+)\/protocol\/openid-connect\/token$/);
      if (match && req.method === 'POST') return token(req, res, decodeURIComponent(match[1]), body);
      match = url.pathname.match(/^\/admin\/realms\/([^/]+)(\/.*)?$/);
      if (match) return admin(req, res, decodeURIComponent(match[1]), match[2] || '', url, body);
      send(res, 404, { error: 'HTTP 404 Not Found' });
    } catch (e) {
      send(res, 400, { error: 'invalid_request', error_description: String(e.message) });
    }
  });
}).listen(port, '127.0.0.1', () => console.log(`keycloak stand-in listening on 127.0.0.1:${port}`));
