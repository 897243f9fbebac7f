// A stand-in for a MongoDB server, for the tests and the example only: it is not MongoDB.
// It speaks the MongoDB wire protocol on 127.0.0.1 and keeps its data in memory, serving just what
// MongoDB.Driver sends for this library's jobs: the handshake, insert, update, find, aggregate,
// findAndModify and multi-document transactions. BSON goes through the bson package, filters,
// update operators and pipelines through mingo. Every reply is computed from the stored documents.
// Start: node server.js [port]   (port 0 picks a free one; the first line printed names it)
"use strict";
const net = require("net");
const { BSON } = require("bson");
const { Query, Aggregator, update } = require("mingo");

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const decodeOptions = { promoteValues: false, bsonRegExp: true };
const data = new Map();          // "db.coll" -> array of documents, each replaced, never changed in place
const transactions = new Map();  // "lsid:txnNumber" -> Map of "db.coll" -> that transaction's copy
let connections = 0, requests = 0;

class CommandError extends Error {
  constructor(code, codeName, message) { super(message); this.code = code; this.codeName = codeName; }
}

// mingo compares bson's number wrappers by their text: it gets plain numbers and RegExps instead.
function plain(value) {
  if (value === null || typeof value !== "object" || value instanceof Date) return value;
  if (Array.isArray(value)) return value.map(plain);
  switch (value._bsontype) {
    case undefined: return Object.fromEntries(Object.entries(value).map(([k, v]) => [k, plain(v)]));
    case "Int32": case "Double": return value.valueOf();
    case "Long": return value.toNumber();
    case "BSONRegExp": return new RegExp(value.pattern, value.options.replace(/[xlu]/g, ""));
    default: return value;
  }
}

const copy = (doc) => BSON.deserialize(BSON.serialize(doc), decodeOptions);
const txnKey = (body) => `${Buffer.from(body.lsid.id.buffer).toString("hex")}:${body.txnNumber}`;
const idKey = (id) => Buffer.from(BSON.serialize({ id })).toString("hex");
const matches = (filter) => { const query = new Query(plain(filter || {})); return (doc) => query.test(plain(doc)); };

// The documents a command sees: its transaction's copy inside a transaction, else the data.
function collectionOf(body, ns) {
  if (body.autocommit !== false) {
    if (!data.has(ns)) data.set(ns, []);
    return { docs: data.get(ns), set: (docs) => data.set(ns, docs) };
  }
  const key = txnKey(body);
  if (body.startTransaction) transactions.set(key, new Map());
  const txn = transactions.get(key);
  if (!txn) throw new CommandError(251, "NoSuchTransaction", "Transaction is not active.");
  if (!txn.has(ns)) txn.set(ns, (data.get(ns) || []).slice());
  return { docs: txn.get(ns), set: (docs) => txn.set(ns, docs) };
}

// Applies an update document ($ operators) or a replacement that keeps _id; returns the new document.
function applyUpdate(doc, change) {
  if (!Object.keys(change).some((k) => k.startsWith("$"))) {
    const { _id, ...rest } = change;
    return { _id: doc._id, ...rest };
  }
  const next = copy(doc);
  update(next, change, [], undefined, { cloneMode: "none" });
  return next;
}

const cursor = (ns, docs) => ({ cursor: { firstBatch: docs, id: 0n, ns }, ok: 1 });

const commands = {
  hello: (body, conn) => ({
    helloOk: true, ismaster: true, isWritablePrimary: true, secondary: false, setName: "rs0",
    hosts: [`127.0.0.1:${conn.localPort}`], logicalSessionTimeoutMinutes: 30,
    maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), connectionId: conn.id, minWireVersion: 0, maxWireVersion: 21, ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),
  insert(body, conn, ns) {
    const coll = collectionOf(body, ns);
    const docs = coll.docs.slice(), writeErrors = [];
    let n = 0;
    for (const [index, doc] of (body.documents || []).entries()) {
      if (docs.some((d) => idKey(d._id) === idKey(doc._id))) {
        writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${ns} index: _id_` });
        if (body.ordered !== false) break;
      } else { docs.push(doc); n++; }
    }
    coll.set(docs);
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },
  update(body, conn, ns) {
    const coll = collectionOf(body, ns);
    const docs = coll.docs.slice();
    let n = 0, nModified = 0;
    for (const { q, u, multi } of body.updates || []) {
      const test = matches(q);
      for (let i = 0; i < docs.length; i++) {
        if (!test(docs[i])) continue;
        const next = applyUpdate(docs[i], u);
        n++;
        if (!Buffer.from(BSON.serialize(next)).equals(Buffer.from(BSON.serialize(docs[i])))) nModified++;
        docs[i] = next;
        if (!multi) break;
      }
    }
    coll.set(docs);
    return { n, nModified, ok: 1 };
  },
  find(body, conn, ns) {
    const found = collectionOf(body, ns).docs.filter(matches(body.filter));
    const skip = Number(body.skip || 0), limit = Math.abs(Number(body.limit || 0));
    return cursor(ns, found.slice(skip, limit ? skip + limit : undefined));
  },
  aggregate(body, conn, ns) {
    const docs = collectionOf(body, ns).docs.map(plain);
    return cursor(ns, new Aggregator(plain(body.pipeline)).run(docs));
  },
  findAndModify(body, conn, ns) {
    const coll = collectionOf(body, ns);
    const docs = coll.docs.slice();
    const index = docs.findIndex(matches(body.query));
    if (index < 0) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
    const before = docs[index];
    docs[index] = applyUpdate(before, body.update);
    coll.set(docs);
    return { lastErrorObject: { n: 1, updatedExisting: true }, value: body.new ? docs[index] : before, ok: 1 };
  },
  commitTransaction(body) {
    const key = txnKey(body);
    const txn = transactions.get(key);
    if (!txn) throw new CommandError(251, "NoSuchTransaction", "Transaction is not active.");
    transactions.delete(key);
    for (const [ns, docs] of txn) data.set(ns, docs);
    return { ok: 1 };
  },
  abortTransaction(body) {
    const key = txnKey(body);
    if (!transactions.delete(key)) throw new CommandError(251, "NoSuchTransaction", "Transaction is not active.");
    return { ok: 1 };
  },
};
commands.isMaster = commands.ismaster = commands.hello;

function run(body, conn) {
  const name = Object.keys(body)[0];
  const handler = Object.prototype.hasOwnProperty.call(commands, name) && commands[name];
  try {
    if (!handler) throw new CommandError(59, "CommandNotFound", `no such command: '${name}'`);
    return handler(body, conn, `${body.$db}.${body[name]}`);
  } catch (error) {
    return { ok: 0, errmsg: error.message, code: error.code || 8, codeName: error.codeName || "UnknownError" };
  }
}

function reply(socket, requestId, opCode, payload) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + payload.length, 0);
  header.writeInt32LE(++requests, 4);
  header.writeInt32LE(requestId, 8);
  header.writeInt32LE(opCode, 12);
  socket.write(Buffer.concat([header, payload]));
}

function handle(socket, conn, message) {
  const requestId = message.readInt32LE(4), opCode = message.readInt32LE(12);
  if (opCode === OP_QUERY) {
    // Only the legacy handshake comes this way: flags, collection name, skip, return count, query.
    const nameEnd = message.indexOf(0, 20);
    const query = BSON.deserialize(message.subarray(nameEnd + 9), decodeOptions);
    const fields = Buffer.alloc(20);
    fields.writeInt32LE(1, 16);
    reply(socket, requestId, OP_REPLY, Buffer.concat([fields, Buffer.from(BSON.serialize(run(query, conn)))]));
    return;
  }
  if (opCode !== OP_MSG) throw new Error(`unsupported opCode ${opCode}`);
  const flags = message.readUInt32LE(16);
  const end = message.length - (flags & 1 ? 4 : 0);
  let body, offset = 20;
  const sequences = {};
  while (offset < end) {
    const kind = message[offset++];
    const size = message.readInt32LE(offset);
    if (kind === 0) {
      body = BSON.deserialize(message.subarray(offset, offset + size), decodeOptions);
    } else {
      const nameEnd = message.indexOf(0, offset + 4);
      const docs = [];
      for (let at = nameEnd + 1; at < offset + size; at += message.readInt32LE(at)) {
        docs.push(BSON.deserialize(message.subarray(at, at + message.readInt32LE(at)), decodeOptions));
      }
      sequences[message.toString("utf8", offset + 4, nameEnd)] = docs;
    }
    offset += size;
  }
  const result = run(Object.assign(body, sequences), conn);
  const section = Buffer.from(BSON.serialize(result));
  reply(socket, requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), section]));
}

const server = net.createServer((socket) => {
  const conn = { id: ++connections, localPort: socket.localPort };
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const message = pending.subarray(0, length);
      pending = pending.subarray(length);
      try { handle(socket, conn, message); } catch (error) { console.error(error); socket.destroy(); return; }
    }
  });
  socket.on("error", () => {});
});

server.listen(Number(process.argv[2] ?? 27017), "127.0.0.1", () => {
  console.log(`mongod stand-in listening on 127.0.0.1:${server.address().port}`);
});
