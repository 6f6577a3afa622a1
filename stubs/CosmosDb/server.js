// Cosmos DB stand-in: the npm package @zeit/cosmosdb-server (its routes and in-memory store) served over https with the
// loopback certificate, plus what the jobs send that the package lacks: stored procedures (the body is stored, and run with
// Node's vm against the collection's documents of the request's partition), the query plans the .NET SDK asks the gateway
// for, the DISTINCT, OFFSET/LIMIT and GROUP BY queries its query engine does not parse (computed from the stored documents),
// the SDK's bulk/batch requests (HybridRow records), 400 for a document without id, and 404 for a read of a missing document.
// Usage: node stubs/CosmosDb/server.js [--host H] [-p PORT] [--cert F --key F]
const fs = require("fs");
const https = require("https");
const vm = require("vm");
const zlib = require("zlib");
const uuid = () => require("crypto").randomUUID();
const lib = "@zeit/cosmosdb-server/lib";
const Account = require(`${lib}/account`).default;
const routes = require(`${lib}/routes`).default;
// The package's own query engine, found from the package.
const query = require(require.resolve("@zeit/cosmosdb-query", { paths: [require.resolve("@zeit/cosmosdb-server")] })).default;
const documentOperations = require(`${lib}/handler/_document-operations`);

const args = { host: "127.0.0.1", port: 3000, cert: "/tmp/zenlatro-servers/tls/server.crt", key: "/tmp/zenlatro-servers/tls/server.key" };
for (let a = process.argv.slice(2); a.length;) {
  const k = a.shift();
  if (k === "--host") args.host = a.shift();
  else if (k === "-p" || k === "--port") args.port = parseInt(a.shift(), 10);
  else if (k === "--cert") args.cert = a.shift();
  else if (k === "--key") args.key = a.shift();
}

const header = (req, name) => String(req.headers[name] || "").toLowerCase() === "true";
const readBody = req => new Promise((resolve, reject) => {
  const chunks = [];
  req.on("data", c => chunks.push(c)).on("end", () => resolve(Buffer.concat(chunks))).on("error", reject);
});
// The package's handlers read the body from the request stream; once read here, it is handed on as a new stream.
const replay = (req, buf) => {
  const { Readable } = require("stream");
  const r = Readable.from([buf]);
  return Object.assign(r, { headers: req.headers, method: req.method, url: req.url });
};

// ---- SQL pieces the package's query engine does not parse: split at the top level of the text ----
function topLevel(sql, re) {
  let depth = 0, quote = null;
  for (let i = 0; i < sql.length; i++) {
    const ch = sql[i];
    if (quote) { if (ch === quote && sql[i - 1] !== "\\") quote = null; continue; }
    if (ch === "'" || ch === '"') quote = ch;
    else if (ch === "(" || ch === "[" || ch === "{") depth++;
    else if (ch === ")" || ch === "]" || ch === "}") depth--;
    else if (depth === 0) { const m = re.exec(sql.slice(i)); if (m && m.index === 0 && /\W/.test(sql[i - 1] || " ")) return [i, m]; }
  }
  return null;
}
function splitList(text) {
  const parts = []; let depth = 0, quote = null, start = 0;
  for (let i = 0; i < text.length; i++) {
    const ch = text[i];
    if (quote) { if (ch === quote && text[i - 1] !== "\\") quote = null; continue; }
    if (ch === "'" || ch === '"') quote = ch;
    else if ("([{".includes(ch)) depth++;
    else if (")]}".includes(ch)) depth--;
    else if (ch === "," && depth === 0) { parts.push(text.slice(start, i).trim()); start = i + 1; }
  }
  parts.push(text.slice(start).trim());
  return parts;
}
// { distinct, value, select, from (the rest: FROM ... [WHERE ...]), groupBy: [exprs], orderBy, offset, limit }
function parse(sql) {
  const text = sql.trim();
  const sel = /^SELECT\s+/i.exec(text);
  if (!sel) return null;
  let rest = text.slice(sel[0].length);
  const q = { distinct: false, value: false, groupBy: [], orderBy: null, offset: null, limit: null, top: null };
  let m;
  if ((m = /^DISTINCT\b\s*/i.exec(rest))) { q.distinct = true; rest = rest.slice(m[0].length); }
  if ((m = /^TOP\s+(\d+)\s+/i.exec(rest))) { q.top = parseInt(m[1], 10); rest = rest.slice(m[0].length); }
  if ((m = /^VALUE\s+/i.exec(rest))) { q.value = true; rest = rest.slice(m[0].length); }
  const from = topLevel(rest, /^FROM\s/i);
  if (!from) return null;
  q.select = rest.slice(0, from[0]).trim();
  rest = rest.slice(from[0]);
  const off = topLevel(rest, /^OFFSET\s+(\d+)\s+LIMIT\s+(\d+)\s*$/i);
  if (off) { q.offset = parseInt(off[1][1], 10); q.limit = parseInt(off[1][2], 10); rest = rest.slice(0, off[0]); }
  const order = topLevel(rest, /^ORDER\s+BY\s/i);
  if (order) { q.orderBy = rest.slice(order[0] + order[1][0].length).trim(); rest = rest.slice(0, order[0]); }
  const group = topLevel(rest, /^GROUP\s+BY\s/i);
  if (group) { q.groupBy = splitList(rest.slice(group[0] + group[1][0].length)); rest = rest.slice(0, group[0]); }
  q.from = rest.trim();
  q.alias = (/^FROM\s+(?:\w+\s+IN\s+)?(\w+)/i.exec(q.from) || [])[1] || "c";
  return q;
}
const needsEngine = q => q && (q.distinct || q.offset !== null || q.groupBy.length);
const aggregates = { COUNT: "Count", SUM: "Sum", MIN: "Min", MAX: "Max", AVG: "Average" };
// Select items as { expr, alias, aggregate }: the alias is the AS name, or the last property name of the expression.
function selectItems(q) {
  return splitList(q.select).map(item => {
    const as = topLevel(item, /^AS\s+(\w+)\s*$/i);
    const expr = as ? item.slice(0, as[0]).trim() : item;
    const alias = as ? as[1][1] : (/(\w+)\s*\]?\s*$/.exec(expr) || [])[1];
    const agg = /^(\w+)\s*\(/.exec(expr);
    const aggregate = agg && aggregates[agg[1].toUpperCase()] && findClose(expr, agg[0].length - 1) === expr.length - 1 ? aggregates[agg[1].toUpperCase()] : null;
    return { expr, alias, aggregate };
  });
}
function findClose(text, open) {
  let depth = 0;
  for (let i = open; i < text.length; i++) {
    if (text[i] === "(") depth++;
    else if (text[i] === ")" && --depth === 0) return i;
  }
  return -1;
}

// The plan the SDK asks for (x-ms-cosmos-is-query-plan-request): what it must do across partitions, and the query it sends
// to each partition key range (the rewritten query).
function queryPlan(sql) {
  const q = parse(sql) || { groupBy: [] };
  const items = q.select !== undefined && !q.value ? selectItems(q) : [];
  const info = {
    distinctType: q.distinct ? (q.orderBy ? "Ordered" : "Unordered") : "None",
    top: q.top, offset: q.offset, limit: q.limit,
    orderBy: [], orderByExpressions: [],
    groupByExpressions: q.groupBy, groupByAliases: [], aggregates: [], groupByAliasToAggregateType: {},
    rewrittenQuery: "", hasSelectValue: !!q.value, dCountInfo: null, hasNonStreamingOrderBy: false
  };
  if (q.groupBy.length) {
    items.forEach(i => { info.groupByAliases.push(i.alias); info.groupByAliasToAggregateType[i.alias] = i.aggregate; });
    const payload = items.map(i => `${JSON.stringify(i.alias)}: ${i.aggregate ? `{"item": ${i.expr}}` : i.expr}`).join(", ");
    info.rewrittenQuery = `SELECT [${q.groupBy.map(g => `{"item": ${g}}`).join(", ")}] AS groupByItems, {${payload}} AS payload ${q.from} GROUP BY ${q.groupBy.join(", ")}`;
  } else if (needsEngine(q)) {
    info.rewrittenQuery = `SELECT ${q.top !== null ? `TOP ${q.top} ` : ""}${q.value ? "VALUE " : ""}${q.select} ${q.from}${q.orderBy ? ` ORDER BY ${q.orderBy}` : ""}`;
  }
  return { partitionedQueryExecutionInfoVersion: 2, queryInfo: info, queryRanges: [{ min: "", max: "FF", isMinInclusive: true, isMaxInclusive: false }] };
}

// Runs a query on a list of documents with the package's engine, and the parts it does not parse here.
function run(sql, parameters, docs, udf, always) {
  const exec = (s, d) => query(s).exec(d, { parameters, udf }).result;
  const q = parse(sql);
  if (!needsEngine(q) && !always) return null;
  let rows;
  if (q.groupBy.length) {
    const matched = exec(`SELECT * ${q.from}`, docs);
    const groups = new Map();
    for (const doc of matched) {
      const key = JSON.stringify(exec(`SELECT VALUE [${q.groupBy.join(", ")}] FROM ${q.alias}`, [doc])[0]);
      if (!groups.has(key)) groups.set(key, []);
      groups.get(key).push(doc);
    }
    rows = [...groups.values()].map(group => {
      // Each aggregate is computed over the group and put in the select list as its value.
      let select = q.select;
      for (let m; (m = /\b(COUNT|SUM|MIN|MAX|AVG)\s*\(/i.exec(select));) {
        const open = m.index + m[0].length - 1, close = findClose(select, open);
        const value = exec(`SELECT VALUE ${select.slice(m.index, close + 1)} FROM ${q.alias}`, group)[0];
        select = select.slice(0, m.index) + (value === undefined ? "undefined" : JSON.stringify(value)) + select.slice(close + 1);
      }
      return exec(`SELECT ${q.value ? "VALUE " : ""}${select} FROM ${q.alias}`, [group[0]])[0];
    });
  } else {
    rows = exec(`SELECT ${q.top !== null ? `TOP ${q.top} ` : ""}${q.value ? "VALUE " : ""}${q.select} ${q.from}${q.orderBy ? ` ORDER BY ${q.orderBy}` : ""}`, docs);
  }
  if (q.distinct) {
    const seen = new Set();
    rows = rows.filter(r => { const k = JSON.stringify(r); return seen.has(k) ? false : seen.add(k); });
  }
  if (q.offset !== null) rows = rows.slice(q.offset, q.offset + q.limit);
  return rows;
}

// ---- stored procedures ----
const sprocs = new WeakMap();
const sprocsOf = collection => { if (!sprocs.has(collection)) sprocs.set(collection, new Map()); return sprocs.get(collection); };

// Runs a procedure in one partition: getContext() gives the collection (query, create, upsert, replace, read, delete of
// the partition's documents), the request and the response; callbacks run after the call that queued them returns.
function execute(collection, body, params, partitionKey) {
  const docs = collection.documents;
  const inPartition = d => partitionKey === undefined || docs._getPartition(d) === partitionKey;
  const pending = [];
  const later = (cb, ...a) => { if (cb) pending.push(() => cb(...a)); return true; };
  const self = collection.read()._self;
  const idOf = link => decodeURIComponent(String(link).replace(/\/$/, "").split("/").pop());
  const write = (doc, op) => {
    if (!doc || !doc.id) return [{ number: 400, message: "missing id" }];
    if (!inPartition(doc)) return [{ number: 400, message: "partition key of the document differs from the request's" }];
    try { return [null, op(doc)]; } catch (err) { return [{ number: err.conflict ? 409 : 400, message: err.message }]; }
  };
  let result;
  const collectionApi = {
    getSelfLink: () => self,
    queryDocuments(link, spec, options, cb) {
      if (typeof options === "function") { cb = options; }
      const s = typeof spec === "string" ? { query: spec } : spec;
      const all = docs.read({}).result.filter(inPartition);
      return later(cb, null, run(s.query, s.parameters, all) || query(s.query).exec(all, { parameters: s.parameters }).result, {});
    },
    readDocument(link, options, cb) {
      if (typeof options === "function") cb = options;
      const doc = docs._item("/id", idOf(link), partitionKey).read();
      return later(cb, doc ? null : { number: 404, message: "not found" }, doc, {});
    },
    createDocument(link, doc, options, cb) { if (typeof options === "function") cb = options; return later(cb, ...write(doc, d => docs.create(d)), {}); },
    upsertDocument(link, doc, options, cb) { if (typeof options === "function") cb = options; return later(cb, ...write(doc, d => docs.upsert(d)), {}); },
    replaceDocument(link, doc, options, cb) {
      if (typeof options === "function") cb = options;
      const old = doc && docs._item("/id", doc.id, partitionKey).read();
      return later(cb, ...(old ? write(doc, d => docs.replace(d, old)) : [{ number: 404, message: "not found" }]), {});
    },
    deleteDocument(link, options, cb) {
      if (typeof options === "function") cb = options;
      const doc = docs._item("/id", idOf(link), partitionKey).read();
      if (doc) docs.delete(doc.id, partitionKey);
      return later(cb, doc ? null : { number: 404, message: "not found" }, {});
    }
  };
  const context = {
    getCollection: () => collectionApi,
    getRequest: () => ({ getBody: () => params }),
    getResponse: () => ({ setBody: b => { result = b; }, getBody: () => result })
  };
  const fn = vm.runInNewContext(`(${body})`, { getContext: () => context, console, __context: context });
  fn.apply(null, Array.isArray(params) ? params : [params]);
  while (pending.length) pending.shift()();
  return result;
}

const sprocRoute = /^\/dbs\/([^/]+)\/colls\/([^/]+)\/sprocs(?:\/([^/]+))?\/?$/;
async function storedProcedure(account, req, res, [, dbId, collId, spId], buf) {
  const collection = account.database(decodeURIComponent(dbId)).collection(decodeURIComponent(collId));
  if (!collection.read()) { res.statusCode = 404; return { code: "NotFound", message: "collection not found" }; }
  const stored = sprocsOf(collection);
  const id = spId && decodeURIComponent(spId);
  if (req.method === "GET" && id) {
    if (!stored.has(id)) { res.statusCode = 404; return { code: "NotFound", message: "Entity with the specified id does not exist in the system." }; }
    return stored.get(id);
  }
  if (req.method === "GET") return { StoredProcedures: [...stored.values()], _count: stored.size };
  if (req.method === "POST" && !id) {
    const { id: newId, body } = JSON.parse(buf.toString() || "{}");
    if (!newId) { res.statusCode = 400; return { code: "BadRequest", message: "missing id" }; }
    if (stored.has(newId)) { res.statusCode = 409; return { code: "Conflict", message: "Resource with specified id or name already exists." }; }
    const sp = { id: newId, body, _rid: uuid(), _self: `${collection.read()._self}/sprocs/${newId}/`, _etag: uuid(), _ts: Math.floor(Date.now() / 1e3) };
    stored.set(newId, sp);
    res.statusCode = 201;
    return sp;
  }
  if (req.method === "POST") {
    if (!stored.has(id)) { res.statusCode = 404; return { code: "NotFound", message: "Entity with the specified id does not exist in the system." }; }
    const pk = req.headers["x-ms-documentdb-partitionkey"] ? JSON.parse(req.headers["x-ms-documentdb-partitionkey"])[0] : undefined;
    try {
      return execute(collection, stored.get(id).body, JSON.parse(buf.toString() || "[]"), pk);
    } catch (err) {
      res.statusCode = 400;
      return { code: "BadRequest", message: `Encountered exception while executing function. Exception = ${err.stack || err}` };
    }
  }
  if (req.method === "DELETE" && id && stored.delete(id)) { res.statusCode = 204; return undefined; }
  res.statusCode = 400;
  return { message: "no route" };
}

// ---- the .NET SDK's bulk and batch requests: HybridRow RecordIO (a segment header, then one record per operation) ----
const SEGMENT = 2147473648, RECORD = 2147473649, OPERATION = 2145473648, RESULT = 2145473649;
const readVarUInt = (buf, at) => { let value = 0, shift = 0, b; do { b = buf[at.i++]; value += (b & 0x7f) * 2 ** shift; shift += 7; } while (b & 0x80); return value; };
const writeVarUInt = value => { const out = []; do { let b = value % 128; value = Math.floor(value / 128); if (value) b |= 0x80; out.push(b); } while (value); return Buffer.from(out); };
// A BatchOperation row: presence bits, operationType and resourceType (int32), then partitionKey, effectivePartitionKey, id,
// binaryId and resourceBody (length-prefixed) where their presence bit is set.
function readOperation(row) {
  const at = { i: 6 }, bits = row[5], op = {};
  if (bits & 1) op.operationType = row.readInt32LE(6);
  at.i = 14;
  ["partitionKey", "effectivePartitionKey", "id", "binaryId", "resourceBody"].forEach((name, n) => {
    if (bits & (4 << n)) { const length = readVarUInt(row, at); op[name] = row.subarray(at.i, at.i + length); at.i += length; }
  });
  return { operationType: op.operationType, partitionKey: op.partitionKey && op.partitionKey.toString(), id: op.id && op.id.toString(),
    resourceBody: op.resourceBody && op.resourceBody.length ? JSON.parse(op.resourceBody.toString()) : undefined };
}
function row(schema, presence, fixed, variable) {
  const head = Buffer.alloc(6 + fixed.length * 4);
  head[0] = 0x81; head.writeInt32LE(schema, 1); head[5] = presence;
  fixed.forEach((v, n) => head.writeInt32LE(v, 6 + n * 4));
  return Buffer.concat([head, ...variable.flatMap(v => [writeVarUInt(v.length), v])]);
}
function record(body) {
  const header = Buffer.alloc(13);
  header[0] = 0x81; header.writeInt32LE(RECORD, 1); header.writeInt32LE(body.length, 5); header.writeUInt32LE(zlib.crc32(body), 9);
  return Buffer.concat([header, body]);
}
const operations = { 0: "createOperation", 2: "readOperation", 4: "deleteOperation", 5: "replaceOperation", 20: "upsertOperation" };
function batch(account, req, res, [, dbId, collId], buf) {
  const collection = account.database(decodeURIComponent(dbId)).collection(decodeURIComponent(collId));
  if (!collection.read()) { res.statusCode = 404; return JSON.stringify({ code: "NotFound", message: "collection not found" }); }
  const results = [];
  let failed = false;
  for (let at = buf.readInt32LE(6); at < buf.length;) {
    const length = buf.readInt32LE(at + 5);
    const op = readOperation(buf.subarray(at + 13, at + 13 + length));
    at += 13 + length;
    const result = failed && header(req, "x-ms-cosmos-batch-atomic") ? { statusCode: 424 }
      : operations[op.operationType] ? documentOperations[operations[op.operationType]](collection, op) : { statusCode: 400, body: { message: "operation not supported" } };
    failed = failed || result.statusCode > 399;
    const body = result.body ? Buffer.from(JSON.stringify(result.body)) : Buffer.alloc(0);
    const etag = Buffer.from((result.body && result.body._etag) || "");
    results.push(record(row(RESULT, 3 | (etag.length ? 4 : 0) | (body.length ? 8 : 0), [result.statusCode, 0], [etag, body].filter(v => v.length))));
  }
  res.statusCode = failed && header(req, "x-ms-cosmos-batch-atomic") ? 207 : 200;
  res.setHeader("content-type", "application/octet-stream");
  return Buffer.concat([row(SEGMENT, 1, [10], []), ...results]);
}

// ---- queries: the plan, and the queries the package's engine does not parse ----
const docsRoute = /^\/dbs\/([^/]+)\/colls\/([^/]+)\/docs\/?$/;
function documentQuery(account, req, res, [, dbId, collId], buf) {
  const spec = JSON.parse(buf.toString());
  if (header(req, "x-ms-cosmos-is-query-plan-request")) return queryPlan(spec.query);
  const collection = account.database(decodeURIComponent(dbId)).collection(decodeURIComponent(collId));
  if (!collection.read()) return undefined;
  // A query that names a partition key reads that partition's documents alone (the package's engine reads them all).
  const pk = req.headers["x-ms-documentdb-partitionkey"];
  const docs = collection.documents.read({}).result.filter(d => pk === undefined || collection.documents._getPartition(d) === JSON.parse(pk)[0]);
  const rows = run(spec.query, spec.parameters, docs, collection.documents._userDefinedFunctions(), pk !== undefined);
  if (!rows) return undefined;
  res.setHeader("x-ms-item-count", String(rows.length));
  return { Documents: rows, _count: rows.length };
}

// A read of a document that the partition does not hold: 404, as Cosmos answers (the package's handler fails on it).
const docRoute = /^\/dbs\/([^/]+)\/colls\/([^/]+)\/docs\/([^/]+)$/;
function missingDocument(account, req, [, dbId, collId, docId]) {
  const collection = account.database(decodeURIComponent(dbId)).collection(decodeURIComponent(collId));
  const pk = req.headers["x-ms-documentdb-partitionkey"];
  return collection.read() && !collection.document(decodeURIComponent(docId), pk === undefined ? undefined : JSON.parse(pk)[0]).read();
}

function handle(account, req, res) {
  (async () => {
    let { pathname } = new URL(req.url, "https://x");
    if (pathname.startsWith("//")) pathname = pathname.slice(1);
    const buf = ["POST", "PUT"].includes(req.method) ? await readBody(req) : Buffer.alloc(0);
    const isQuery = req.method === "POST" && (header(req, "x-ms-documentdb-isquery") || req.headers["content-type"] === "application/query+json");
    let body, m;
    try {
      if ((m = sprocRoute.exec(pathname))) body = await storedProcedure(account, req, res, m, buf);
      else if (header(req, "x-ms-cosmos-is-batch-request") && (m = docsRoute.exec(pathname))) {
        res.setHeader("x-ms-request-charge", "1");
        res.setHeader("x-ms-activity-id", uuid());
        res.end(batch(account, req, res, m, buf));
        return;
      } else if (isQuery && (m = docsRoute.exec(pathname)) && (body = documentQuery(account, req, res, m, buf)) !== undefined) { /* answered */ }
      else if (req.method === "GET" && (m = docRoute.exec(pathname)) && missingDocument(account, req, m)) {
        res.statusCode = 404;
        body = { code: "NotFound", message: "Entity with the specified id does not exist in the system." };
      } else if (req.method === "POST" && !isQuery && docsRoute.test(pathname) && !JSON.parse(buf.toString() || "{}").id) {
        res.statusCode = 400;
        body = { code: "BadRequest", message: "The input content is invalid because the required properties - 'id; ' - are missing" };
      } else {
        const route = routes(replay(req, buf));
        if (!route) { res.statusCode = 400; body = { message: "no route" }; }
        else body = await route[1](account, replay(req, buf), res, route[0]);
      }
    } catch (err) {
      console.error(err);
      res.statusCode = 500;
      body = { message: err.message };
    }
    if (res.statusCode > 399 && body && !body.message) body.message = "";
    if (body && body._etag) res.setHeader("etag", body._etag);
    res.setHeader("content-type", "application/json");
    res.setHeader("content-location", `https://${req.headers.host}${req.url}`);
    res.setHeader("x-ms-activity-id", uuid());
    res.setHeader("x-ms-request-charge", "1");
    if (req.headers["a-im"] && res.statusCode === 200) {
      if (req.headers["if-none-match"]) res.statusCode = 304;
      res.setHeader("etag", "1");
    }
    res.end(body === undefined ? "" : JSON.stringify(body));
  })().catch(err => {
    console.error(err);
    if (!res.writableEnded) { res.statusCode = 500; res.end(""); }
  });
}

let account;
const server = https.createServer({ cert: fs.readFileSync(args.cert), key: fs.readFileSync(args.key) }, (req, res) => handle(account, req, res));
server.listen(args.port, args.host, () => {
  account = new Account(args.host, server.address().port);
  console.log(`Cosmos DB stand-in on https://${args.host}:${server.address().port}`);
});
