// Azure stand-in on 127.0.0.1:8085, from tenant.json: the sign-in service (OpenID Connect, plain), the token
// endpoints (client credentials), Microsoft Graph v1.0 and Resource Manager (resources, managed applications,
// Cost Management). Every Azure base address of the site points here; the paths do not collide.
const http = require("http");
const crypto = require("crypto");
const tenant = require(process.env.TENANT_FILE || "./tenant.json");

const port = Number(process.env.AZURE_PORT || 8085);
const base = `http://127.0.0.1:${port}`;
const issuer = `${base}/${tenant.tenantId}/v2.0`;
const { publicKey, privateKey } = crypto.generateKeyPairSync("rsa", { modulusLength: 2048 });
const kid = crypto.randomUUID();
const tokens = new Map(); // access token -> expiry (ms)

const b64url = (value) => Buffer.from(typeof value === "string" ? value : JSON.stringify(value)).toString("base64url");
const html = (text) => String(text).replace(/[&<>"']/g, (c) => `&#${c.charCodeAt(0)};`);
const lower = (text) => String(text).toLowerCase();
const userById = (id) => tenant.users.find((u) => u.id === id);
const groupById = (id) => tenant.groups.find((g) => g.id === id);

function send(res, status, body, type = "application/json") {
  res.writeHead(status, { "content-type": type });
  res.end(type === "application/json" ? JSON.stringify(body) : body);
}

function idToken(user, nonce) {
  const groupIds = tenant.groups.filter((g) => g.members.includes(user.id)).map((g) => g.id);
  const roles = tenant.appRoleAssignments
    .filter((a) => a.principalId === user.id || groupIds.includes(a.principalId))
    .map((a) => (tenant.app.appRoles.find((r) => r.id === a.appRoleId) || {}).value)
    .filter(Boolean);
  const now = Math.floor(Date.now() / 1000);
  const payload = { aud: tenant.app.clientId, iss: issuer, iat: now, nbf: now, exp: now + 3600, nonce, oid: user.id,
    tid: tenant.tenantId, name: user.displayName, upn: user.userPrincipalName, preferred_username: user.userPrincipalName,
    roles: [...new Set(roles)] };
  if (user.projectId) payload.ProjectId = user.projectId;
  const signed = `${b64url({ alg: "RS256", typ: "JWT", kid })}.${b64url(payload)}`;
  return `${signed}.${crypto.sign("RSA-SHA256", Buffer.from(signed), privateKey).toString("base64url")}`;
}

function authorize(res, q) {
  if (q.get("client_id") !== tenant.app.clientId) return send(res, 400, "<h1>Unknown application</h1>", "text/html");
  const hint = q.get("login_hint");
  if (!hint) {
    const hidden = [...q].map(([k, v]) => `<input type="hidden" name="${html(k)}" value="${html(v)}">`).join("");
    return send(res, 200, `<html><body><h1>Sign in</h1><form method="get">${hidden}<input name="login_hint" placeholder="user@domain"><button>Sign in</button></form></body></html>`, "text/html");
  }
  const user = tenant.users.find((u) => lower(u.userPrincipalName) === lower(hint));
  if (!user) return send(res, 400, `<h1>Sign-in failed</h1><p>No account ${html(hint)} in this tenant.</p>`, "text/html");
  const fields = { id_token: idToken(user, q.get("nonce")), state: q.get("state") || "" };
  const inputs = Object.entries(fields).map(([k, v]) => `<input type="hidden" name="${k}" value="${html(v)}">`).join("");
  send(res, 200, `<html><body onload="document.forms[0].submit()"><form method="post" action="${html(q.get("redirect_uri"))}">${inputs}<noscript><button>Continue</button></noscript></form></body></html>`, "text/html");
}

function token(res, form) {
  if (form.get("grant_type") !== "client_credentials" || form.get("client_id") !== tenant.app.clientId || form.get("client_secret") !== tenant.app.secret) {
    return send(res, 401, { error: "invalid_client", error_description: "Wrong client id or secret." });
  }
  const accessToken = crypto.randomBytes(24).toString("hex");
  tokens.set(accessToken, Date.now() + 3600 * 1000);
  send(res, 200, { token_type: "Bearer", expires_in: 3600, access_token: accessToken });
}

function graphUser(u) {
  return { id: u.id, displayName: u.displayName, userPrincipalName: u.userPrincipalName, businessPhones: [], mail: u.userPrincipalName };
}

function graph(res, path, q) {
  const sp = { id: tenant.app.servicePrincipalId, appId: tenant.app.clientId, displayName: tenant.app.displayName,
    appRoles: tenant.app.appRoles.map((r) => ({ ...r, allowedMemberTypes: ["User"], isEnabled: true })) };
  let m;
  if (path === "/v1.0/serviceprincipals") {
    m = /^appId eq '(.*)'$/.exec(q.get("$filter") || "");
    return send(res, 200, { value: m && m[1] === sp.appId ? [sp] : [] });
  }
  if ((m = /^\/v1\.0\/serviceprincipals\/([^/]+)\/approleassignedto$/.exec(path))) {
    if (m[1] !== sp.id) return send(res, 404, { error: { code: "Request_ResourceNotFound" } });
    return send(res, 200, { value: tenant.appRoleAssignments.map((a) => {
      const principal = userById(a.principalId) || groupById(a.principalId);
      return { id: a.id, appRoleId: a.appRoleId, createdDateTime: "2026-01-05T10:00:00Z", principalId: a.principalId,
        principalType: userById(a.principalId) ? "User" : "Group", principalDisplayName: principal.displayName,
        resourceId: sp.id, resourceDisplayName: sp.displayName };
    }) });
  }
  if (path === "/v1.0/users") {
    const quoted = "'((?:[^']|'')*)'";
    m = new RegExp(`^startswith\\(displayName,${quoted}\\) or startswith\\(userPrincipalName,${quoted}\\)$`).exec(q.get("$filter") || "");
    if (!m) return send(res, 400, { error: { code: "BadRequest", message: "Invalid filter clause" } });
    const [byName, byUpn] = [m[1], m[2]].map((t) => lower(t.replace(/''/g, "'")));
    return send(res, 200, { value: tenant.users
      .filter((u) => lower(u.displayName).startsWith(byName) || lower(u.userPrincipalName).startsWith(byUpn)).map(graphUser) });
  }
  if ((m = /^\/v1\.0\/users\/([^/]+)$/.exec(path))) {
    const user = userById(m[1]);
    return user ? send(res, 200, graphUser(user)) : send(res, 404, { error: { code: "Request_ResourceNotFound" } });
  }
  if ((m = /^\/v1\.0\/groups\/([^/]+)\/members$/.exec(path))) {
    const group = groupById(m[1]);
    if (!group) return send(res, 404, { error: { code: "Request_ResourceNotFound" } });
    return send(res, 200, { value: group.members.map(userById).map((u) => ({ "@odata.type": "#microsoft.graph.user", ...graphUser(u) })) });
  }
  send(res, 404, { error: { code: "BadRequest", message: "Unsupported Graph path" } });
}

// Start of the timeframe and its end (exclusive), as UTC dates
function timeframe(name) {
  const now = new Date();
  const day = (y, mo, d) => new Date(Date.UTC(y, mo, d));
  const tomorrow = day(now.getUTCFullYear(), now.getUTCMonth(), now.getUTCDate() + 1);
  if (name === "MonthToDate") return [day(now.getUTCFullYear(), now.getUTCMonth(), 1), tomorrow];
  if (name === "TheLastMonth") return [day(now.getUTCFullYear(), now.getUTCMonth() - 1, 1), day(now.getUTCFullYear(), now.getUTCMonth(), 1)];
  if (name === "WeekToDate") return [day(now.getUTCFullYear(), now.getUTCMonth(), now.getUTCDate() - now.getUTCDay()), tomorrow];
  return null;
}

function resourceId(group, r) {
  return `/subscriptions/${tenant.subscriptionId}/resourceGroups/${group}/providers/${r.type}/${r.name}`;
}

function manager(res, path, body) {
  const m = /^\/subscriptions\/([^/]+)\/resourcegroups\/([^/]+)(\/.*)$/.exec(path);
  const group = m && m[1] === lower(tenant.subscriptionId) && Object.keys(tenant.resourceGroups).find((g) => lower(g) === m[2]);
  if (!group) return send(res, 404, { error: { code: "ResourceGroupNotFound" } });
  const resources = tenant.resourceGroups[group];
  const rest = m[3];
  if (rest === "/resources") {
    return send(res, 200, { value: resources.map((r) => ({ id: resourceId(group, r), name: r.name, type: r.type, location: r.location })) });
  }
  const app = /^\/providers\/microsoft\.solutions\/applications\/([^/]+)$/.exec(rest);
  if (app) {
    const r = resources.find((x) => lower(x.name) === app[1] && x.type === "Microsoft.Solutions/applications");
    if (!r) return send(res, 404, { error: { code: "ResourceNotFound" } });
    return send(res, 200, { id: resourceId(group, r), name: r.name, type: r.type, location: r.location,
      properties: { managedResourceGroupId: `/subscriptions/${tenant.subscriptionId}/resourceGroups/${r.managedResourceGroup}`, provisioningState: "Succeeded" } });
  }
  if (rest === "/providers/microsoft.costmanagement/query") {
    let query;
    try { query = JSON.parse(body); } catch (e) { query = {}; }
    const range = timeframe(query.timeframe);
    if (!range) return send(res, 400, { error: { code: "BadRequest", message: `Invalid timeframe ${query.timeframe}` } });
    const now = new Date();
    const today = Date.UTC(now.getUTCFullYear(), now.getUTCMonth(), now.getUTCDate());
    const rows = resources.map((r) => {
      const cost = r.usage
        .filter(([daysAgo]) => { const d = today - daysAgo * 86400000; return d >= range[0].getTime() && d < range[1].getTime(); })
        .reduce((sum, [, amount]) => sum + amount, 0);
      return [cost, lower(r.type), lower(resourceId(group, r)), r.location, "USD"];
    }).filter((row) => row[0] > 0);
    return send(res, 200, { id: `${path}/query`, type: "Microsoft.CostManagement/query", properties: { nextLink: null,
      columns: [["PreTaxCost", "Number"], ["ResourceType", "String"], ["ResourceId", "String"], ["ResourceLocation", "String"], ["Currency", "String"]]
        .map(([name, type]) => ({ name, type })), rows } });
  }
  send(res, 404, { error: { code: "NotFound" } });
}

http.createServer((req, res) => {
  let body = "";
  req.on("data", (chunk) => { body += chunk; });
  req.on("end", () => {
    const url = new URL(req.url, base);
    const path = url.pathname.replace(/\/+$/, "");
    const q = url.searchParams;
    const t = `/${tenant.tenantId}`;
    if (path === "") return send(res, 200, { service: "Azure stand-in" });
    if (path === `${t}/v2.0/.well-known/openid-configuration`) {
      return send(res, 200, { issuer, authorization_endpoint: `${base}${t}/oauth2/v2.0/authorize`, token_endpoint: `${base}${t}/oauth2/v2.0/token`,
        end_session_endpoint: `${base}${t}/oauth2/v2.0/logout`, jwks_uri: `${base}${t}/discovery/v2.0/keys`,
        response_modes_supported: ["form_post"], response_types_supported: ["id_token"], id_token_signing_alg_values_supported: ["RS256"] });
    }
    if (path === `${t}/discovery/v2.0/keys`) {
      return send(res, 200, { keys: [{ ...publicKey.export({ format: "jwk" }), kid, use: "sig", alg: "RS256" }] });
    }
    if (path === `${t}/oauth2/v2.0/authorize`) return authorize(res, q);
    if (path === `${t}/oauth2/v2.0/logout`) {
      res.writeHead(302, { location: q.get("post_logout_redirect_uri") || base });
      return res.end();
    }
    if (req.method === "POST" && (path === `${t}/oauth2/token` || path === `${t}/oauth2/v2.0/token`)) return token(res, new URLSearchParams(body));
    const bearer = /^Bearer (.+)$/.exec(req.headers.authorization || "");
    if (!bearer || !(tokens.get(bearer[1]) > Date.now())) return send(res, 401, { error: { code: "InvalidAuthenticationToken" } });
    if (path.startsWith("/v1.0/")) return graph(res, lower(path), q);
    if (path.startsWith("/subscriptions/")) return manager(res, lower(path), body);
    send(res, 404, { error: { code: "NotFound" } });
  });
}).listen(port, "127.0.0.1", () => console.log(`Azure stand-in on ${base}/ (tenant ${tenant.tenantId})`));
