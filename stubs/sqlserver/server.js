// Plain stand-in of SQL Server for the health check: answers TDS pre-login, login and a one-row SELECT on 127.0.0.1. Not a database.
//
// Speaks just enough TDS 7.4 for Microsoft.Data.SqlClient without TLS: PRELOGIN is answered with
// ENCRYPT_NOT_SUP, so use Encrypt=False (Optional); Encrypt=True/Strict fail. Any user/password is
// accepted. `SELECT <integer> [AS name]` (SQL batch or sp_executesql RPC) returns one INT row;
// `SET ...` returns DONE; anything else returns error 102. No dependencies beyond node built-ins.
'use strict';
const net = require('net');

const PORT = Number(process.argv[2] || process.env.SQLSERVER_PORT || 14330);
const PKT = { BATCH: 0x01, RPC: 0x03, REPLY: 0x04, ATTENTION: 0x06, LOGIN7: 0x10, PRELOGIN: 0x12 };
const COLLATION = Buffer.from([0x09, 0x04, 0xd0, 0x00, 0x34]); // SQL_Latin1_General_CP1_CI_AS
const DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;

// ---- encoding helpers ----
const u8 = (n) => Buffer.from([n & 0xff]);
const u16 = (n) => { const b = Buffer.alloc(2); b.writeUInt16LE(n); return b; };
const u32 = (n) => { const b = Buffer.alloc(4); b.writeUInt32LE(n >>> 0); return b; };
const ucs2 = (s) => Buffer.from(s, 'utf16le');
const bVarchar = (s) => Buffer.concat([u8(s.length), ucs2(s)]);
const usVarchar = (s) => Buffer.concat([u16(s.length), ucs2(s)]);

// ---- tokens ----
function envChange(type, newValue, oldValue) {
  const body = Buffer.concat([u8(type), newValue, oldValue]);
  return Buffer.concat([u8(0xe3), u16(body.length), body]);
}
function loginAck() {
  const body = Buffer.concat([u8(0x01), Buffer.from([0x74, 0x00, 0x00, 0x04]), bVarchar('Microsoft SQL Server'),
    Buffer.from([16, 0, 0x07, 0xd0])]);
  return Buffer.concat([u8(0xad), u16(body.length), body]);
}
function done(status, curCmd, rowCount) {
  const b = Buffer.alloc(13);
  b.writeUInt8(0xfd, 0); b.writeUInt16LE(status, 1); b.writeUInt16LE(curCmd, 3);
  b.writeBigUInt64LE(BigInt(rowCount), 5);
  return b;
}
function error(number, message) {
  const body = Buffer.concat([u32(number), u8(1), u8(16), usVarchar(message), bVarchar('stand-in'), bVarchar(''), u32(1)]);
  return Buffer.concat([u8(0xaa), u16(body.length), body]);
}
function intResult(value, name) {
  const colMetadata = Buffer.concat([u8(0x81), u16(1), u32(0), u16(0x0001), u8(0x26), u8(4), bVarchar(name)]);
  const row = Buffer.concat([u8(0xd1), u8(4), u32(value)]);
  return Buffer.concat([colMetadata, row, done(DONE_COUNT, 0xc1, 1)]);
}

// ---- requests ----
function preLoginReply() {
  const options = [[0x00, Buffer.from([16, 0, 0x07, 0xd0, 0, 0])], [0x01, u8(0x02)], [0x02, u8(0)], [0x03, Buffer.alloc(0)], [0x04, u8(0)]];
  let offset = options.length * 5 + 1;
  const head = [], data = [];
  for (const [token, value] of options) {
    const h = Buffer.alloc(5); h.writeUInt8(token, 0); h.writeUInt16BE(offset, 1); h.writeUInt16BE(value.length, 3);
    head.push(h); data.push(value); offset += value.length;
  }
  return Buffer.concat([...head, u8(0xff), ...data]);
}

function loginReply(msg, conn) {
  const field = (at) => { const ib = msg.readUInt16LE(at), cch = msg.readUInt16LE(at + 2); return msg.toString('utf16le', ib, ib + cch * 2); };
  const requested = msg.readUInt32LE(8);
  conn.packetSize = Math.min(Math.max(requested || 4096, 512), 32767);
  const db = field(68) || 'master';
  return Buffer.concat([
    envChange(1, bVarchar(db), bVarchar('master')),
    envChange(7, Buffer.concat([u8(5), COLLATION]), u8(0)),
    loginAck(),
    envChange(4, bVarchar(String(conn.packetSize)), bVarchar('4096')),
    done(0, 0, 0),
  ]);
}

function skipAllHeaders(msg) { return msg.readUInt32LE(0); } // TotalLength includes itself

// sp_executesql: the statement is the first parameter (NVARCHAR / NTEXT).
function rpcStatement(msg) {
  let p = skipAllHeaders(msg);
  const nameLen = msg.readUInt16LE(p); p += 2;
  p += nameLen === 0xffff ? 2 : nameLen * 2; // proc id or proc name
  p += 2; // option flags
  p += 1 + msg.readUInt8(p) * 2; // parameter name
  p += 1; // status flags
  const type = msg.readUInt8(p); p += 1;
  if (type === 0xe7 || type === 0xef) { // NVARCHAR / NCHAR
    const maxLen = msg.readUInt16LE(p); p += 2 + 5; // + collation
    if (maxLen !== 0xffff) { const len = msg.readUInt16LE(p); return len === 0xffff ? '' : msg.toString('utf16le', p + 2, p + 2 + len); }
    p += 8; const parts = []; // PLP: total length, then chunks until a zero-length one
    for (let len = msg.readUInt32LE(p); len !== 0; len = msg.readUInt32LE(p)) { parts.push(msg.subarray(p + 4, p + 4 + len)); p += 4 + len; }
    return Buffer.concat(parts).toString('utf16le');
  }
  if (type === 0x63) { // NTEXT
    p += 4 + 5; // max length, collation
    const len = msg.readUInt32LE(p); return msg.toString('utf16le', p + 4, p + 4 + len);
  }
  return '';
}

function answer(sql) {
  const select = /^\s*select\s+([+-]?\d+)(?:\s+(?:as\s+)?(?:\[([^\]]+)\]|"([^"]+)"|([A-Za-z_]\w*)))?\s*;?\s*$/i.exec(sql);
  if (select) {
    const value = Number(select[1]);
    if (Number.isInteger(value) && value >= -2147483648 && value <= 2147483647) return intResult(value, select[2] || select[3] || select[4] || '');
  }
  if (/^\s*set\s/i.test(sql)) return done(0, 0, 0);
  return Buffer.concat([error(102, 'stand-in answers only SELECT <integer>'), done(DONE_ERROR, 0, 0)]);
}

// ---- framing ----
function send(socket, conn, type, payload) {
  const max = conn.packetSize - 8;
  let id = 1;
  for (let at = 0; at === 0 || at < payload.length; at += max) {
    const chunk = payload.subarray(at, at + max), last = at + max >= payload.length;
    const header = Buffer.alloc(8);
    header.writeUInt8(type, 0); header.writeUInt8(last ? 0x01 : 0x00, 1); header.writeUInt16BE(chunk.length + 8, 2);
    header.writeUInt16BE(conn.spid, 4); header.writeUInt8(id++ & 0xff, 6);
    socket.write(Buffer.concat([header, chunk]));
  }
}

function handle(socket, conn, type, msg) {
  switch (type) {
    case PKT.PRELOGIN: return send(socket, conn, PKT.REPLY, preLoginReply());
    case PKT.LOGIN7: return send(socket, conn, PKT.REPLY, loginReply(msg, conn));
    case PKT.BATCH: return send(socket, conn, PKT.REPLY, answer(msg.toString('utf16le', skipAllHeaders(msg))));
    case PKT.RPC: return send(socket, conn, PKT.REPLY, answer(rpcStatement(msg)));
    case PKT.ATTENTION: return send(socket, conn, PKT.REPLY, done(DONE_ATTN, 0, 0));
    default: throw new Error(`unsupported packet type 0x${type.toString(16)}`);
  }
}

let nextSpid = 51;
const server = net.createServer((socket) => {
  const conn = { spid: nextSpid++ & 0xffff, packetSize: 4096 };
  let pending = Buffer.alloc(0), parts = [], msgType = null;
  socket.on('data', (data) => {
    try {
      pending = Buffer.concat([pending, data]);
      while (pending.length >= 8) {
        const length = pending.readUInt16BE(2);
        if (length < 8 || length > 32768) throw new Error('bad packet length');
        if (pending.length < length) break;
        const type = pending.readUInt8(0), status = pending.readUInt8(1);
        // status 0x08/0x10 = reset connection: nothing is kept per session, so nothing to reset.
        if (msgType === null) msgType = type;
        parts.push(pending.subarray(8, length));
        if (parts.length > 512) throw new Error('message too large');
        pending = pending.subarray(length);
        if (status & 0x01) { const msg = Buffer.concat(parts); const t = msgType; parts = []; msgType = null; handle(socket, conn, t, msg); }
      }
    } catch (e) {
      console.error(`sqlserver stand-in: closing connection: ${e.message}`);
      socket.destroy();
    }
  });
  socket.on('error', () => socket.destroy());
});
server.listen(PORT, '127.0.0.1', () => console.log(`sqlserver stand-in listening on 127.0.0.1:${PORT}`));
