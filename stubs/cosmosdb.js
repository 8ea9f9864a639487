// Cosmos DB stand-in: starts the npm package @vercel/cosmosdb-server over plain HTTP on 127.0.0.1:8081,
// with three adjustments for the DocumentDB SDK, and provisions the collections the deployment holds.
const http = require("http");
const { createHttpServer } = require("@vercel/cosmosdb-server");
const Account = require("@vercel/cosmosdb-server/lib/account").default;
const builtins = require("@zeit/cosmosdb-query/lib/builtin-functions");

const port = Number(process.env.COSMOS_PORT || 8081);
const databaseId = process.env.COSMOS_DATABASE || "EnterpriseIQ";
const historyCollection = process.env.COSMOS_HISTORY_COLLECTION || "History";

// the account document names https endpoints; this server speaks http
const read = Account.prototype.read;
Account.prototype.read = function () {
  const data = read.call(this);
  return JSON.parse(JSON.stringify(data).replace(/https:/g, "http:"));
};

// date functions that the queries use, on ISO 8601 strings
const parts = { year: "FullYear", yyyy: "FullYear", month: "Month", mm: "Month", day: "Date", dd: "Date", d: "Date",
  hour: "Hours", hh: "Hours", minute: "Minutes", mi: "Minutes", n: "Minutes", second: "Seconds", ss: "Seconds", s: "Seconds",
  millisecond: "Milliseconds", ms: "Milliseconds" };
builtins.GETCURRENTDATETIME = () => new Date().toISOString();
builtins.DATETIMEADD = (part, amount, iso) => {
  const name = parts[String(part).toLowerCase()];
  const date = new Date(iso);
  if (!name || isNaN(date)) return undefined;
  date["setUTC" + name](date["getUTC" + name]() + amount);
  return date.toISOString();
};

const cosmos = createHttpServer();
const handler = cosmos.listeners("request")[0];
cosmos.removeAllListeners("request");
cosmos.on("request", (req, res) => {
  // the SDK asks for a query plan first: one range, no order-by, no aggregates; the server then runs the whole query
  if (String(req.headers["x-ms-cosmos-is-query-plan-request"]).toLowerCase() === "true") {
    req.resume();
    res.setHeader("content-type", "application/json");
    res.end(JSON.stringify({
      partitionedQueryExecutionInfoVersion: 2,
      queryInfo: { distinctType: "None", orderBy: [], orderByExpressions: [], groupByExpressions: [], aggregates: [],
        groupByAliasToAggregateType: {}, rewrittenQuery: "", hasSelectValue: false },
      queryRanges: [{ min: "", max: "FF", isMinInclusive: true, isMaxInclusive: false }]
    }));
    return;
  }
  handler(req, res);
});

function call(method, path, body) {
  return new Promise((resolve, reject) => {
    const req = http.request({ host: "127.0.0.1", port, method, path, headers: { "content-type": "application/json" } }, res => {
      res.resume();
      res.on("end", () => resolve(res.statusCode));
    });
    req.on("error", reject);
    req.end(JSON.stringify(body));
  });
}

cosmos.listen(port, "127.0.0.1", async () => {
  await call("POST", "/dbs", { id: databaseId });
  const collections = [[historyCollection, "/id"], ["UserRoles", "/upn"], ["AppTheme", "/id"], ["RfpConversations", "/upn"]];
  for (const [id, path] of collections) {
    await call("POST", `/dbs/${databaseId}/colls`, { id, partitionKey: { paths: [path], kind: "Hash" } });
  }
  console.log(`Cosmos DB stand-in on http://127.0.0.1:${port}/ (database ${databaseId})`);
});
