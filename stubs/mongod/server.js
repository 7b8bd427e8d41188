// Stand-in for a MongoDB server used by the tests and local runs: speaks the wire protocol
// (OP_MSG, legacy OP_QUERY hello) for the commands the MongoDB .NET driver sends for this
// project; data in memory, filters/updates/aggregation by mingo. Not a database.
//
// Stored documents keep their exact BSON types (Int32, Double, Long, Decimal128 wrappers).
// mingo only understands JS numbers, so each operation works on a "view" copy where those
// wrappers are plain numbers; results are mapped back: untouched numbers get their original
// value back, computed numbers get the type seen for the same field name (int/long/double/decimal).
'use strict';
const net = require('net');
const { BSON, ObjectId, Long, Int32, Double, Decimal128 } = require('bson');
const mingo = require('mingo');
const { update: mingoUpdate } = require('mingo/updater');
const { isEqual, resolve } = require('mingo/util');

const PORT = Number(process.argv[2] || process.env.MONGOD_PORT || 27017);
const DECODE = { promoteValues: false };
const MAX_BATCH_BYTES = 15 * 1024 * 1024;
const dbs = new Map(); // db name -> Map(collection name -> { docs: [], ids: Set, indexes: [] })
const cursors = new Map(); // cursor id -> { ns, docs }
let nextCursorId = 1, nextConnId = 1, nextRequestId = 1;

// ---------- BSON values <-> mingo views ----------
const RANK = { int: 0, long: 1, double: 2, decimal: 3 };
const NUM = { Int32: 'int', Double: 'double', Long: 'long', Decimal128: 'decimal' };
const kindOf = (v) => (v !== null && typeof v === 'object' ? NUM[v._bsontype] : undefined);
const isPlain = (v) => v !== null && typeof v === 'object' && v.constructor === Object;
const viewRaw = new WeakMap(); // view object/array -> stored object/array it was made from

function toView(v) {
  const k = kindOf(v);
  if (k) return k === 'decimal' ? Number(v.toString()) : k === 'long' ? v.toNumber() : v.value;
  let o;
  if (Array.isArray(v)) o = v.map(toView);
  else if (isPlain(v)) { o = {}; for (const key of Object.keys(v)) o[key] = toView(v[key]); }
  else return v;
  viewRaw.set(o, v);
  return o;
}

// Decimal digits after the point, e.g. 2 for Decimal128('12.34'); sums of such values get rounded back to it.
function scaleOf(d) {
  const m = /^-?\d*(?:\.(\d+))?(?:E([+-]?\d+))?$/i.exec(d.toString());
  return m ? Math.max(0, (m[1] || '').length - Number(m[2] || 0)) : 0;
}
function makeNumber(n, hint) {
  const kind = hint && hint.kind;
  if (kind === 'decimal') {
    if (!Number.isFinite(n)) return Decimal128.fromString(String(n));
    const fixed = n.toFixed(Math.min(hint.scale, 20));
    const near = Math.abs(Number(fixed) - n) <= 1e-9 * Math.max(1, Math.abs(n));
    return Decimal128.fromString(near ? fixed : String(Number(n.toPrecision(15))));
  }
  if (!Number.isInteger(n) || Object.is(n, -0) || kind === 'double') return new Double(n);
  if (kind === 'long' || n > 2147483647 || n < -2147483648) return Number.isSafeInteger(n) ? Long.fromNumber(n) : new Double(n);
  return new Int32(n);
}

// Turns a view (possibly changed or computed by mingo) back into stored form; `twin` is the stored value at the same place.
function fromView(v, twin, hints, name) {
  if (twin === undefined && v !== null && typeof v === 'object') twin = viewRaw.get(v);
  if (typeof v === 'number') return kindOf(twin) && toView(twin) === v ? twin : makeNumber(v, hints.get(name));
  if (Array.isArray(v)) return v.map((x, i) => fromView(x, Array.isArray(twin) ? twin[i] : undefined, hints, name));
  if (isPlain(v)) {
    const o = {};
    for (const k of Object.keys(v)) if (v[k] !== undefined) o[k] = fromView(v[k], isPlain(twin) ? twin[k] : undefined, hints, fieldName(k, name));
    return o;
  }
  return v instanceof Date ? new Date(v) : v;
}

const fieldName = (path, parent) => String(path).split('.').filter((s) => !/^\d+$/.test(s) && !s.startsWith('$')).pop() ?? parent;
function widen(hints, name, hint) {
  if (!hint) return;
  const cur = hints.get(name);
  if (!cur) hints.set(name, { ...hint });
  else { if (RANK[hint.kind] > RANK[cur.kind]) cur.kind = hint.kind; cur.scale = Math.max(cur.scale, hint.scale); }
}
// Records, per field name, the widest numeric type found in stored values.
function collectKinds(v, hints, name = '') {
  if (Array.isArray(v)) v.forEach((x) => collectKinds(x, hints, name));
  else if (isPlain(v)) for (const k of Object.keys(v)) collectKinds(v[k], hints, fieldName(k, name));
  else if (kindOf(v)) widen(hints, name, { kind: kindOf(v), scale: kindOf(v) === 'decimal' ? scaleOf(v) : 0 });
  return hints;
}
// In a pipeline, `out: {$sum: "$Amount"}` or `out: "$x.Amount"` gives `out` the type of Amount.
const refsIn = (v) => typeof v === 'string' ? (v[0] === '$' && v[1] !== '$' ? [v.slice(1)] : [])
  : Array.isArray(v) ? v.flatMap(refsIn) : isPlain(v) ? Object.values(v).flatMap(refsIn) : [];
function addAliases(node, hints) {
  if (Array.isArray(node)) return node.forEach((x) => addAliases(x, hints));
  if (!isPlain(node)) return;
  for (const [k, v] of Object.entries(node)) {
    addAliases(v, hints);
    if (!k.startsWith('$')) for (const ref of refsIn(v)) widen(hints, fieldName(k), hints.get(fieldName(ref)));
  }
}

function clone(v) {
  if (Array.isArray(v)) return v.map(clone);
  if (isPlain(v)) { const o = {}; for (const k of Object.keys(v)) o[k] = clone(v[k]); return o; }
  return v instanceof Date ? new Date(v) : v;
}
const idKey = (id) => BSON.EJSON.stringify(toView(id) ?? null, { relaxed: true });
function setPath(obj, path, value) {
  const parts = path.split('.');
  let o = obj;
  for (const p of parts.slice(0, -1)) o = isPlain(o[p]) ? o[p] : (o[p] = {});
  o[parts[parts.length - 1]] = value;
}
function valuesAt(v, parts) {
  if (!parts.length) return v === undefined ? [] : Array.isArray(v) ? v : [v];
  if (Array.isArray(v)) return /^\d+$/.test(parts[0]) ? valuesAt(v[+parts[0]], parts.slice(1)) : v.flatMap((x) => valuesAt(x, parts));
  return isPlain(v) ? valuesAt(v[parts[0]], parts.slice(1)) : [];
}

// ---------- storage ----------
function getColl(db, name, create) {
  if (!dbs.has(db)) { if (!create) return undefined; dbs.set(db, new Map()); }
  const colls = dbs.get(db);
  if (!colls.has(name) && create) colls.set(name, { docs: [], ids: new Set(), indexes: [] });
  return colls.get(name);
}
class CommandError extends Error {
  constructor(code, codeName, msg) { super(msg); this.code = code; this.codeName = codeName; }
}
function insertDoc(c, ns, doc) {
  const key = idKey(doc._id);
  if (c.ids.has(key)) throw new CommandError(11000, 'DuplicateKey', `E11000 duplicate key error collection: ${ns} index: _id_ dup key: { _id: ${key} }`);
  c.ids.add(key);
  c.docs.push(doc);
}

// Matching documents (stored form) in natural or sorted order.
function select(c, filter, { sort, skip, limit } = {}) {
  const raws = c ? c.docs : [];
  const views = raws.map(toView);
  let cur = new mingo.Query(toView(filter || {})).find(views);
  if (sort && Object.keys(sort).length) cur = cur.sort(toView(sort));
  if (skip) cur = cur.skip(toView(skip));
  if (limit) cur = cur.limit(Math.abs(toView(limit)));
  return cur.all().map((v) => viewRaw.get(v));
}
function project(raw, projection) {
  if (!projection || !Object.keys(projection).length) return raw;
  const out = new mingo.Query({}).find([toView(raw)], toView(projection)).all()[0];
  return fromView(out, raw, new Map());
}

// Applies an update document (operators or replacement) to a stored doc; returns the new doc.
function applyUpdate(raw, u, arrayFilters, inserting) {
  if (Array.isArray(u)) throw new CommandError(2, 'BadValue', 'pipeline-style updates are not supported by this stand-in');
  if (!Object.keys(u).some((k) => k.startsWith('$'))) {
    const { _id, ...rest } = clone(u);
    const doc = { _id: raw._id !== undefined ? raw._id : _id, ...rest };
    if (doc._id === undefined) delete doc._id;
    return { doc, changed: !isEqual(toView(raw), toView(doc)) };
  }
  const mod = { ...u };
  if (mod.$setOnInsert) { if (inserting) mod.$set = { ...(mod.$set || {}), ...mod.$setOnInsert }; delete mod.$setOnInsert; }
  if (mod.$set && '_id' in mod.$set) { // mingo refuses any $set of _id; MongoDB allows it on insert or when unchanged
    const { _id, ...rest } = mod.$set;
    if (inserting) raw = { ...raw, _id };
    else if (!isEqual(toView(_id), toView(raw._id))) throw new CommandError(66, 'ImmutableField', "Performing an update on the path '_id' would modify the immutable field '_id'");
    if (Object.keys(rest).length) mod.$set = rest; else delete mod.$set;
  }
  if (!Object.keys(mod).length) return { doc: raw, changed: false };
  const hints = collectKinds(mod, collectKinds(raw, new Map()));
  const view = toView(raw);
  const paths = mingoUpdate(view, toView(mod), arrayFilters && toView(arrayFilters), undefined, { cloneMode: 'deep' });
  return { doc: fromView(view, raw, hints), changed: paths.length > 0 };
}
// New document for an upsert: equality fields of the query plus the update (or the replacement).
function upsertDoc(q, u, arrayFilters) {
  const base = {};
  (function eq(query) {
    for (const [k, v] of Object.entries(query || {})) {
      if (k === '$and') v.forEach(eq);
      else if (k.startsWith('$') || v instanceof RegExp) continue;
      else if (isPlain(v) && Object.keys(v).some((x) => x.startsWith('$'))) { if ('$eq' in v) setPath(base, k, clone(v.$eq)); }
      else setPath(base, k, clone(v));
    }
  })(q);
  const { doc } = applyUpdate(base, u, arrayFilters, true);
  const { _id = base._id ?? new ObjectId(), ...rest } = doc;
  return { _id, ...rest };
}

// ---------- cursors ----------
function takeBatch(docs, size) {
  let n = 0, bytes = 0;
  const max = size > 0 ? size : size === 0 ? 0 : Infinity;
  while (n < docs.length && n < max) {
    bytes += BSON.calculateObjectSize(docs[n]);
    if (n > 0 && bytes > MAX_BATCH_BYTES) break;
    n++;
  }
  return docs.splice(0, n);
}
function cursorReply(ns, docs, batchSize, single) {
  const firstBatch = takeBatch(docs, batchSize === undefined ? 101 : batchSize);
  let id = 0;
  if (!single && docs.length) { id = nextCursorId++; cursors.set(id, { ns, docs }); }
  return { cursor: { firstBatch, id: Long.fromNumber(id), ns }, ok: 1 };
}

// ---------- commands ----------
const hello = (connId) => ({
  helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216, maxMessageSizeBytes: 48000000,
  maxWriteBatchSize: 100000, localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId: connId,
  minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1,
});
const listedColl = (name) => ({ name, type: 'collection', options: {}, info: { readOnly: false } });
const idIndex = { v: 2, key: { _id: 1 }, name: '_id_' };

const commands = {
  hello: (b, p, db, connId) => hello(connId),
  ismaster: (b, p, db, connId) => hello(connId),
  ping: () => ({ ok: 1 }),
  buildinfo: () => ({ version: '7.0.0', versionArray: [7, 0, 0, 0], gitVersion: 'stand-in', bits: 64, maxBsonObjectSize: 16777216, ok: 1 }),
  getparameter: () => ({ featureCompatibilityVersion: { version: '7.0' }, ok: 1 }),
  endsessions: () => ({ ok: 1 }),
  killcursors: (b, p) => {
    const ids = p.cursors || [];
    ids.forEach((id) => cursors.delete(id));
    return { cursorsKilled: (b.cursors || []), cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
  },
  listdatabases: () => ({ databases: [...dbs.keys()].map((name) => ({ name, sizeOnDisk: 0, empty: false })), totalSize: 0, ok: 1 }),
  dropdatabase: (b, p, db) => { dbs.delete(db); return { dropped: db, ok: 1 }; },

  insert: (b, p, db) => {
    const c = getColl(db, b.insert, true), ns = `${db}.${b.insert}`;
    let n = 0;
    const writeErrors = [];
    for (const [index, d] of (b.documents || []).entries()) {
      const doc = d._id === undefined ? { _id: new ObjectId(), ...clone(d) } : clone(d);
      try { insertDoc(c, ns, doc); n++; } catch (e) {
        if (!(e instanceof CommandError)) throw e;
        writeErrors.push({ index, code: e.code, errmsg: e.message });
        if (p.ordered !== false) break;
      }
    }
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },

  find: (b, p, db) => {
    const c = getColl(db, b.find);
    const docs = select(c, p.filter, p).map((d) => project(d, p.projection));
    return cursorReply(`${db}.${b.find}`, docs, p.batchSize, p.singleBatch || p.limit < 0);
  },
  getmore: (b, p) => {
    const cur = cursors.get(p.getMore);
    if (!cur) throw new CommandError(43, 'CursorNotFound', `cursor id ${p.getMore} not found`);
    const nextBatch = takeBatch(cur.docs, p.batchSize || Infinity);
    if (!cur.docs.length) cursors.delete(p.getMore);
    return { cursor: { nextBatch, id: Long.fromNumber(cur.docs.length ? p.getMore : 0), ns: cur.ns }, ok: 1 };
  },

  update: (b, p, db) => {
    const c = getColl(db, b.update, true), ns = `${db}.${b.update}`;
    let n = 0, nModified = 0;
    const upserted = [], writeErrors = [];
    for (const [index, st] of (b.updates || []).entries()) {
      try {
        let targets = select(c, st.q);
        if (!st.multi) targets = targets.slice(0, 1);
        for (const raw of targets) {
          const { doc, changed } = applyUpdate(raw, st.u, st.arrayFilters);
          n++;
          if (changed) { c.docs[c.docs.indexOf(raw)] = doc; nModified++; }
        }
        if (!targets.length && st.upsert) {
          const doc = upsertDoc(st.q, st.u, st.arrayFilters);
          insertDoc(c, ns, doc);
          upserted.push({ index, _id: doc._id });
          n++;
        }
      } catch (e) {
        if (!(e instanceof CommandError) || e.code !== 11000) throw e;
        writeErrors.push({ index, code: e.code, errmsg: e.message });
        if (p.ordered !== false) break;
      }
    }
    return { n, nModified, ...(upserted.length ? { upserted } : {}), ...(writeErrors.length ? { writeErrors } : {}), ok: 1 };
  },

  delete: (b, p, db) => {
    const c = getColl(db, b.delete);
    let n = 0;
    for (const st of p.deletes || []) {
      if (!c) break;
      let targets = select(c, st.q);
      if (st.limit === 1) targets = targets.slice(0, 1);
      const gone = new Set(targets);
      c.docs = c.docs.filter((d) => !gone.has(d));
      targets.forEach((d) => c.ids.delete(idKey(d._id)));
      n += targets.length;
    }
    return { n, ok: 1 };
  },

  findandmodify: (b, p, db) => {
    const name = b.findAndModify ?? b.findandmodify, c = getColl(db, name, true);
    const [raw] = select(c, p.query, { sort: p.sort });
    let value = null, lastErrorObject;
    if (p.remove) {
      if (raw) { c.docs = c.docs.filter((d) => d !== raw); c.ids.delete(idKey(raw._id)); value = raw; }
      lastErrorObject = { n: raw ? 1 : 0 };
    } else if (raw) {
      const { doc, changed } = applyUpdate(raw, b.update, b.arrayFilters);
      if (changed) c.docs[c.docs.indexOf(raw)] = doc;
      value = p.new ? doc : raw;
      lastErrorObject = { n: 1, updatedExisting: true };
    } else if (p.upsert) {
      const doc = upsertDoc(b.query, b.update, b.arrayFilters);
      insertDoc(c, `${db}.${name}`, doc);
      value = p.new ? doc : null;
      lastErrorObject = { n: 1, updatedExisting: false, upserted: doc._id };
    } else lastErrorObject = { n: 0, updatedExisting: false };
    return { value: value && project(value, p.fields), lastErrorObject, ok: 1 };
  },

  aggregate: (b, p, db) => {
    const c = typeof b.aggregate === 'string' ? getColl(db, b.aggregate) : undefined;
    const raws = c ? c.docs : [];
    const hints = collectKinds(raws, new Map());
    const collectionResolver = (name) => {
      const other = getColl(db, name);
      collectKinds(other ? other.docs : [], hints);
      return other ? other.docs.map(toView) : [];
    };
    for (const stage of b.pipeline || []) if (stage.$lookup) collectionResolver(stage.$lookup.from);
    addAliases(b.pipeline || [], hints);
    const out = new mingo.Aggregator(p.pipeline || [], { collectionResolver }).run(raws.map(toView));
    const docs = out.map((v) => fromView(v, undefined, hints));
    return cursorReply(`${db}.${b.aggregate}`, docs, p.cursor && p.cursor.batchSize, false);
  },
  count: (b, p, db) => ({ n: select(getColl(db, b.count), p.query, { skip: p.skip, limit: p.limit }).length, ok: 1 }),
  distinct: (b, p, db) => {
    const seen = new Set(), values = [];
    for (const d of select(getColl(db, b.distinct), p.query)) {
      for (const v of valuesAt(d, String(p.key).split('.'))) {
        const k = idKey(v);
        if (!seen.has(k)) { seen.add(k); values.push(v); }
      }
    }
    return { values, ok: 1 };
  },

  createindexes: (b, p, db) => {
    const existed = !!getColl(db, b.createIndexes), c = getColl(db, b.createIndexes, true);
    const before = c.indexes.length + 1;
    for (const ix of b.indexes || []) if (!c.indexes.some((x) => x.name === ix.name)) c.indexes.push({ v: 2, ...ix });
    return { createdCollectionAutomatically: !existed, numIndexesBefore: before, numIndexesAfter: c.indexes.length + 1, ok: 1 };
  },
  listindexes: (b, p, db) => {
    const c = getColl(db, b.listIndexes);
    if (!c) throw new CommandError(26, 'NamespaceNotFound', `ns does not exist: ${db}.${b.listIndexes}`);
    return cursorReply(`${db}.${b.listIndexes}`, [idIndex, ...c.indexes], p.cursor && p.cursor.batchSize, false);
  },
  dropindexes: (b, p, db) => {
    const c = getColl(db, b.dropIndexes);
    if (!c) throw new CommandError(26, 'NamespaceNotFound', `ns not found ${db}.${b.dropIndexes}`);
    const names = [].concat(p.index);
    c.indexes = c.indexes.filter((x) => !(names.includes('*') || names.includes(x.name) || names.some((n) => isEqual(n, toView(x.key)))));
    return { nIndexesWas: c.indexes.length + 1, ok: 1 };
  },
  create: (b, p, db) => {
    if (getColl(db, b.create)) throw new CommandError(48, 'NamespaceExists', `Collection ${db}.${b.create} already exists.`);
    getColl(db, b.create, true);
    return { ok: 1 };
  },
  drop: (b, p, db) => {
    const colls = dbs.get(db);
    if (!colls || !colls.delete(b.drop)) throw new CommandError(26, 'NamespaceNotFound', 'ns not found');
    return { ns: `${db}.${b.drop}`, nIndexesWas: 1, ok: 1 };
  },
  listcollections: (b, p, db) => {
    const all = [...(dbs.get(db) || new Map()).keys()].map(listedColl);
    const docs = new mingo.Query(p.filter || {}).find(all).all();
    return cursorReply(`${db}.$cmd.listCollections`, docs, p.cursor && p.cursor.batchSize, false);
  },
  collstats: (b, p, db) => {
    const c = getColl(db, b.collStats), count = c ? c.docs.length : 0;
    const size = c ? c.docs.reduce((s, d) => s + BSON.calculateObjectSize(d), 0) : 0;
    return { ns: `${db}.${b.collStats}`, count, size, avgObjSize: count ? Math.floor(size / count) : 0, storageSize: size, nindexes: c ? c.indexes.length + 1 : 0, ok: 1 };
  },
  dbstats: (b, p, db) => {
    const colls = [...(dbs.get(db) || new Map()).values()];
    return { db, collections: colls.length, objects: colls.reduce((s, c) => s + c.docs.length, 0), dataSize: 0, storageSize: 0, indexes: colls.length, ok: 1 };
  },
};

function runCommand(body, connId) {
  const name = Object.keys(body)[0] || '';
  const handler = Object.prototype.hasOwnProperty.call(commands, name.toLowerCase()) ? commands[name.toLowerCase()] : undefined;
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return handler(body, toView(body), body.$db || 'admin', connId);
  } catch (e) {
    if (e instanceof CommandError) return { ok: 0, errmsg: e.message, code: e.code, codeName: e.codeName };
    return { ok: 0, errmsg: String(e && e.message || e), code: 2, codeName: 'BadValue' };
  }
}

// ---------- wire protocol ----------
function frame(responseTo, opCode, parts) {
  const header = Buffer.alloc(16);
  const body = Buffer.concat(parts);
  header.writeInt32LE(16 + body.length, 0);
  header.writeInt32LE(nextRequestId++, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, body]);
}
const serialize = (doc) => Buffer.from(BSON.serialize(doc, { ignoreUndefined: true }));

function handleMessage(msg, connId) {
  const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
  if (opCode === 2013) { // OP_MSG
    const flags = msg.readUInt32LE(16), end = flags & 1 ? msg.length - 4 : msg.length;
    let pos = 20, body = {};
    const sequences = {};
    while (pos < end) {
      const kind = msg[pos++], size = msg.readInt32LE(pos);
      if (kind === 0) body = BSON.deserialize(msg.subarray(pos, pos + size), DECODE);
      else if (kind === 1) {
        const zero = msg.indexOf(0, pos + 4), id = msg.toString('utf8', pos + 4, zero), docs = [];
        for (let p = zero + 1; p < pos + size; p += msg.readInt32LE(p)) docs.push(BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p)), DECODE));
        sequences[id] = docs;
      } else throw new Error(`unknown OP_MSG section kind ${kind}`);
      pos += size;
    }
    const reply = runCommand(Object.assign(body, sequences), connId);
    if (flags & 2) return null; // moreToCome: the client expects no answer
    return frame(requestId, 2013, [Buffer.alloc(5), serialize(reply)]); // flagBits 0, section kind 0
  }
  if (opCode === 2004) { // OP_QUERY, used only for the legacy handshake
    const zero = msg.indexOf(0, 20), ns = msg.toString('utf8', 20, zero), p = zero + 9;
    let q = BSON.deserialize(msg.subarray(p, p + msg.readInt32LE(p)), DECODE);
    if (q.$query) q = q.$query;
    const reply = runCommand({ ...q, $db: ns.split('.')[0] }, connId);
    const head = Buffer.alloc(20);
    head.writeInt32LE(1, 16); // responseFlags 0, cursorID 0, startingFrom 0, numberReturned 1
    return frame(requestId, 1, [head, serialize(reply)]);
  }
  throw new Error(`unsupported opCode ${opCode}`);
}

const server = net.createServer((sock) => {
  const connId = nextConnId++;
  let buf = Buffer.alloc(0), pending = [], pendingLength = 0;
  sock.on('data', (chunk) => {
    pending.push(chunk);
    pendingLength += chunk.length;
    if (buf.length + pendingLength < (buf.length >= 4 ? buf.readInt32LE(0) : 4)) return;
    buf = Buffer.concat([buf, ...pending]);
    pending = [];
    pendingLength = 0;
    try {
      while (buf.length >= 4 && buf.length >= buf.readInt32LE(0)) {
        const len = buf.readInt32LE(0);
        if (len < 16) throw new Error(`bad message length ${len}`);
        const reply = handleMessage(buf.subarray(0, len), connId);
        buf = buf.subarray(len);
        if (reply) sock.write(reply);
      }
    } catch (e) {
      console.error(`connection ${connId}: ${e.message}`);
      sock.destroy();
    }
  });
  sock.on('error', () => sock.destroy());
});
server.listen(PORT, '127.0.0.1', () => console.log(`mongod stand-in listening on 127.0.0.1:${server.address().port}`));
