// Stand-in for the launcher's backend API, used by tests and for local tries.
// Written from what the launcher (src/) asks of its backend, not from any real backend.
// It does real work on in-memory state seeded from data/seed.json and on the files of
// CLIENT_DIR (default data/client). Tests change its state through the /admin/ routes.
//
//   HOST (127.0.0.1), PORT (4000; 0 picks a free port), CLIENT_DIR, JWT_SECRET (random per start)

const http = require('http');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');
const jwt = require('jsonwebtoken');
const AdmZip = require('adm-zip');
const { Server } = require('socket.io');

const HOST = process.env.HOST || '127.0.0.1';
const PORT = Number(process.env.PORT || 4000);
const CLIENT_DIR = path.resolve(process.env.CLIENT_DIR || path.join(__dirname, 'data', 'client'));
const SECRET = process.env.JWT_SECRET || crypto.randomBytes(32).toString('hex');
const seed = JSON.parse(fs.readFileSync(path.join(__dirname, 'data', 'seed.json'), 'utf8'));

// ---- state ----
let nextUserId = 1;
const users = [];
const news = seed.news.map((n, i) => ({ id: String(i + 1), ...n }));
const servers = seed.servers.map((s) => ({ ...s }));
const mods = seed.mods.map((m) => ({ ...m }));
const analytics = [];
let clientVersion = seed.clientVersion;
let clientSnapshot = {};          // {path: sha256} of CLIENT_DIR for the current client version
let launcherBuild = null;         // {version, mandatory, changelog, zip, fileHash}

function addUser({ email, username, password, role = 'USER', level = 1, currentXP = 0, totalXP = 0, playTimeMinutes = 0, achievements = 0 }) {
  const user = {
    id: String(nextUserId++), email, username, password, role, avatarUrl: '',
    level, currentXP, totalXP, playTimeMinutes, achievements,
    activities: [], linked: [],
  };
  users.push(user);
  return user;
}
seed.users.forEach(addUser);

// ---- helpers ----
const sha256 = (buf) => crypto.createHash('sha256').update(buf).digest('hex');
const userJson = (u) => ({ id: u.id, username: u.username, email: u.email, role: u.role, avatarUrl: u.avatarUrl });
const byEmail = (email) => users.find((u) => u.email.toLowerCase() === email.toLowerCase());
const byUsername = (name) => users.find((u) => u.username === name);
const positiveInt = (v, def) => (Number.parseInt(v, 10) > 0 ? Number.parseInt(v, 10) : def);

// Body fields arrive as PascalCase or camelCase: look a key up ignoring case.
function field(body, name) {
  const key = Object.keys(body).find((k) => k.toLowerCase() === name.toLowerCase());
  return key === undefined || body[key] == null ? '' : String(body[key]);
}

function profileJson(u) {
  return {
    ...userJson(u), level: u.level, currentXP: u.currentXP, totalXP: u.totalXP,
    playTimeMinutes: u.playTimeMinutes, achievements: u.achievements,
    progressPercent: Math.floor((u.currentXP * 100) / (u.level * 1000)),
  };
}

function recordActivity(user, type, description) {
  user.activities.push({ type, description, createdAt: new Date().toISOString() });
}

// -1 / 0 / 1 comparing dotted version numbers numerically ("1.10" > "1.9").
function compareVersions(a, b) {
  const pa = String(a).split('.').map((n) => parseInt(n, 10) || 0);
  const pb = String(b).split('.').map((n) => parseInt(n, 10) || 0);
  for (let i = 0; i < Math.max(pa.length, pb.length); i++) {
    const d = (pa[i] || 0) - (pb[i] || 0);
    if (d) return Math.sign(d);
  }
  return 0;
}

// Every file under CLIENT_DIR: [{path (forward slashes, relative), abs, size, hash}].
function clientFiles(dir = CLIENT_DIR, rel = '') {
  const out = [];
  for (const entry of fs.readdirSync(dir, { withFileTypes: true }).sort((a, b) => a.name.localeCompare(b.name))) {
    const abs = path.join(dir, entry.name);
    const relPath = rel ? `${rel}/${entry.name}` : entry.name;
    if (entry.isDirectory()) out.push(...clientFiles(abs, relPath));
    else if (entry.isFile()) {
      const data = fs.readFileSync(abs);
      out.push({ path: relPath, abs, size: data.length, hash: sha256(data) });
    }
  }
  return out;
}

function snapshot() {
  return Object.fromEntries(clientFiles().map((f) => [f.path, f.hash]));
}

clientSnapshot = snapshot();

function clientZip() {
  const zip = new AdmZip();
  for (const f of clientFiles()) zip.addFile(f.path, fs.readFileSync(f.abs));
  return zip.toBuffer();
}

function sendJson(res, status, obj) {
  const body = JSON.stringify(obj);
  res.writeHead(status, { 'Content-Type': 'application/json; charset=utf-8', 'Content-Length': Buffer.byteLength(body) });
  res.end(body);
}
const fail = (res, status, message) => sendJson(res, status, { message });

function sendBytes(res, buf) {
  res.writeHead(200, { 'Content-Type': 'application/octet-stream', 'Content-Length': buf.length });
  res.end(buf);
}

function readBody(req) {
  return new Promise((resolve, reject) => {
    const chunks = [];
    req.on('data', (c) => chunks.push(c));
    req.on('end', () => {
      const text = Buffer.concat(chunks).toString('utf8').trim();
      if (!text) return resolve({});
      try {
        const parsed = JSON.parse(text);
        resolve(parsed && typeof parsed === 'object' ? parsed : {});
      } catch {
        reject(new Error('bad json'));
      }
    });
    req.on('error', reject);
  });
}

// The signed-in user from "Authorization: Bearer <jwt>", or null.
function currentUser(req) {
  const m = /^Bearer\s+(.+)$/i.exec(req.headers.authorization || '');
  if (!m) return null;
  try {
    const payload = jwt.verify(m[1].trim(), SECRET);
    return users.find((u) => u.id === String(payload.sub)) || null;
  } catch {
    return null;
  }
}

// ---- routes: [method, pattern, handler(ctx), signedIn] ----
const routes = [];
const route = (method, pattern, handler, signedIn = false) => routes.push({ method, pattern, handler, signedIn });
const api = (p) => new RegExp(`^/api/v1/${p}/?$`);

route('POST', api('auth/register'), ({ res, body }) => {
  const email = field(body, 'email').trim(), username = field(body, 'username').trim(), password = field(body, 'password');
  if (!email || !username || !password) return fail(res, 400, 'Заполните email, имя пользователя и пароль');
  if (byEmail(email)) return fail(res, 409, 'Пользователь с таким email уже существует');
  if (byUsername(username)) return fail(res, 409, 'Пользователь с таким именем уже существует');
  sendJson(res, 201, userJson(addUser({ email, username, password })));
});

function login({ res, body }) {
  const user = byEmail(field(body, 'email').trim());
  if (!user || user.password !== field(body, 'password')) return fail(res, 401, 'Неверный email или пароль');
  const accessToken = jwt.sign({ sub: user.id, username: user.username, role: user.role }, SECRET, { expiresIn: '1h' });
  recordActivity(user, 'LOGIN', 'Вход в лаунчер');
  sendJson(res, 200, { user: userJson(user), accessToken, refreshToken: crypto.randomBytes(32).toString('hex') });
}
route('POST', api('auth/login/launcher'), login);
route('POST', api('auth/login'), login);

route('GET', api('news'), ({ res, query }) => {
  const sorted = [...news].sort((a, b) => b.createdAt.localeCompare(a.createdAt) || Number(b.id) - Number(a.id));
  sendJson(res, 200, { news: sorted.slice(0, positiveInt(query.get('limit'), 10)), total: news.length });
});

route('GET', api('servers'), ({ res }) => sendJson(res, 200, servers.map((s) => ({
  id: s.id, name: s.name, description: s.description, host: s.host, port: s.port,
  isOnline: s.isOnline, currentPlayers: s.currentPlayers, maxPlayers: s.maxPlayers,
}))));

route('GET', api('servers/([^/]+)/status'), ({ res, params }) => {
  const s = servers.find((x) => x.id === params[0]);
  if (!s) return fail(res, 404, 'Сервер не найден');
  sendJson(res, 200, { online: s.isOnline, players: { online: s.currentPlayers, max: s.maxPlayers }, version: s.version, motd: s.motd });
});

route('GET', api('updates/manifest'), ({ res, base }) => sendJson(res, 200, {
  version: clientVersion,
  files: clientFiles().map((f) => ({
    path: f.path, hash: f.hash, size: f.size,
    url: `${base}/downloads/client/${f.path.split('/').map(encodeURIComponent).join('/')}`,
  })),
}));

route('GET', api('updates/check'), ({ res, query, base }) => sendJson(res, 200, {
  needsUpdate: compareVersions(query.get('version') || '0', clientVersion) < 0,
  latestVersion: clientVersion,
  fileUrl: `${base}/downloads/client.zip`,
}));

route('GET', api('updates/latest'), ({ res, base }) =>
  sendJson(res, 200, { latestVersion: clientVersion, fileUrl: `${base}/downloads/client.zip` }));

route('GET', api('launcher/check-update'), ({ res, query, base }) => {
  const current = query.get('currentVersion') || '';
  if (!launcherBuild) return sendJson(res, 200, { needsUpdate: false, isMandatory: false, latestVersion: current, currentVersion: current });
  sendJson(res, 200, {
    needsUpdate: compareVersions(current, launcherBuild.version) < 0,
    isMandatory: launcherBuild.mandatory,
    latestVersion: launcherBuild.version,
    currentVersion: current,
    fileUrl: `${base}/downloads/launcher.zip`,
    fileSize: launcherBuild.zip.length,
    fileHash: launcherBuild.fileHash,
    changelog: launcherBuild.changelog,
  });
});

route('POST', api('launcher/game-token'), ({ res, body, user }) => {
  const token = jwt.sign({ sub: user.id, hwid: field(body, 'hwid'), purpose: 'game' }, SECRET, { expiresIn: '5m' });
  recordActivity(user, 'LAUNCH', 'Запуск игры');
  sendJson(res, 200, { token, expiresIn: 300 });
}, true);

route('POST', api('analytics/events'), ({ res, body }) => {
  analytics.push({ ...body, receivedAt: new Date().toISOString() });
  sendJson(res, 201, { ok: true });
});

route('GET', api('profile'), ({ res, user }) => sendJson(res, 200, profileJson(user)), true);

route('GET', api('profile/activities'), ({ res, query, user }) =>
  sendJson(res, 200, [...user.activities].reverse().slice(0, positiveInt(query.get('limit'), 10))), true);

route('PUT', api('profile'), ({ res, body, user }) => {
  const email = field(body, 'email').trim(), username = field(body, 'username').trim();
  if (!email || !username) return fail(res, 400, 'Укажите имя пользователя и email');
  const emailOwner = byEmail(email), nameOwner = byUsername(username);
  if (emailOwner && emailOwner !== user) return fail(res, 409, 'Пользователь с таким email уже существует');
  if (nameOwner && nameOwner !== user) return fail(res, 409, 'Пользователь с таким именем уже существует');
  Object.assign(user, { email, username });
  recordActivity(user, 'PROFILE_UPDATE', 'Профиль обновлён');
  sendJson(res, 200, profileJson(user));
}, true);

route('POST', api('profile/change-password'), ({ res, body, user }) => {
  if (field(body, 'currentPassword') !== user.password) return fail(res, 400, 'Неверный текущий пароль');
  const next = field(body, 'newPassword');
  if (!next) return fail(res, 400, 'Новый пароль не может быть пустым');
  user.password = next;
  recordActivity(user, 'PASSWORD_CHANGE', 'Пароль изменён');
  sendJson(res, 200, { message: 'Пароль изменён' });
}, true);

route('GET', api('profile/linked-accounts'), ({ res, user }) => sendJson(res, 200, user.linked
  .map((l) => ({ other: users.find((u) => u.id === l.userId), nickname: l.nickname }))
  .filter((l) => l.other)
  .map((l) => ({ user: userJson(l.other), nickname: l.nickname }))), true);

route('POST', api('profile/linked-accounts'), ({ res, body, user }) => {
  const email = field(body, 'email').trim(), password = field(body, 'password');
  if (!email || !password) return fail(res, 400, 'Укажите email и пароль');
  const other = byEmail(email);
  if (!other || other.password !== password) return fail(res, 401, 'Неверный email или пароль');
  if (other === user) return fail(res, 409, 'Нельзя привязать собственный аккаунт');
  if (user.linked.some((l) => l.userId === other.id)) return fail(res, 409, 'Аккаунт уже привязан');
  const nickname = field(body, 'nickname').trim() || null;
  user.linked.push({ userId: other.id, nickname });
  recordActivity(user, 'ACCOUNT_LINKED', `Привязан аккаунт ${other.username}`);
  sendJson(res, 201, { user: userJson(other), nickname });
}, true);

route('GET', api('mods'), ({ res, query }) => {
  const page = positiveInt(query.get('page'), 1), size = 20;
  sendJson(res, 200, { mods: mods.slice((page - 1) * size, page * size), total: mods.length, page });
});

route('GET', api('mods/search'), ({ res, query }) => {
  const q = (query.get('q') || '').toLowerCase();
  sendJson(res, 200, mods.filter((m) => m.name.toLowerCase().includes(q) || m.description.toLowerCase().includes(q)));
});

// ---- downloads ----
route('GET', /^\/downloads\/client\.zip$/, ({ res }) => sendBytes(res, clientZip()));

route('GET', /^\/downloads\/launcher\.zip$/, ({ res }) =>
  launcherBuild ? sendBytes(res, launcherBuild.zip) : fail(res, 404, 'Сборка лаунчера не опубликована'));

route('GET', /^\/downloads\/client\/(.+)$/, ({ res, params }) => {
  let abs;
  try {
    abs = path.resolve(CLIENT_DIR, ...params[0].split('/').map(decodeURIComponent));
  } catch {
    return fail(res, 404, 'Файл не найден');
  }
  if (!abs.startsWith(CLIENT_DIR + path.sep) || !fs.existsSync(abs) || !fs.statSync(abs).isFile()) {
    return fail(res, 404, 'Файл не найден');
  }
  sendBytes(res, fs.readFileSync(abs));
});

// ---- admin: how tests change the state ----
route('POST', /^\/admin\/news\/?$/, ({ res, body }) => {
  const title = field(body, 'title').trim();
  if (!title) return fail(res, 400, 'Укажите заголовок');
  const item = { id: String(Math.max(0, ...news.map((n) => Number(n.id))) + 1), title, content: field(body, 'content'), createdAt: new Date().toISOString() };
  news.push(item);
  io.emit('news:published', { title });
  sendJson(res, 201, item);
});

route('POST', /^\/admin\/servers\/([^/]+)\/status\/?$/, ({ res, body, params }) => {
  const s = servers.find((x) => x.id === params[0]);
  if (!s) return fail(res, 404, 'Сервер не найден');
  for (const key of ['isOnline', 'currentPlayers', 'maxPlayers']) {
    if (body[key] !== undefined) s[key] = body[key];
  }
  io.emit('server:status', { serverId: s.id, name: s.name, isOnline: s.isOnline, currentPlayers: s.currentPlayers, maxPlayers: s.maxPlayers });
  sendJson(res, 200, s);
});

route('POST', /^\/admin\/client-update\/?$/, ({ res, body }) => {
  const version = field(body, 'version').trim();
  if (!version) return fail(res, 400, 'Укажите версию');
  const changed = clientFiles().filter((f) => clientSnapshot[f.path] !== f.hash);
  const result = { version, changedFilesCount: changed.length, totalSize: changed.reduce((sum, f) => sum + f.size, 0) };
  clientVersion = version;
  clientSnapshot = snapshot();
  io.emit('update:available', result);
  sendJson(res, 200, result);
});

route('POST', /^\/admin\/launcher\/?$/, ({ res, body }) => {
  const version = field(body, 'version').trim(), exeBase64 = field(body, 'exe');
  if (!version || !exeBase64) return fail(res, 400, 'Укажите версию и exe');
  const exe = Buffer.from(exeBase64, 'base64');
  const zip = new AdmZip();
  zip.addFile('MiveLio.exe', exe);
  const mandatory = body.mandatory === true || field(body, 'mandatory').toLowerCase() === 'true';
  launcherBuild = { version, mandatory, changelog: field(body, 'changelog'), zip: zip.toBuffer(), fileHash: sha256(exe) };
  sendJson(res, 200, { version, fileHash: launcherBuild.fileHash, fileSize: launcherBuild.zip.length });
});

route('GET', /^\/admin\/analytics\/?$/, ({ res }) => sendJson(res, 200, analytics));

// ---- server ----
const server = http.createServer(async (req, res) => {
  const url = new URL(req.url, 'http://stand-in');
  let found = null, params = [];
  for (const r of routes) {
    const m = r.method === req.method && r.pattern.exec(url.pathname);
    if (m) { found = r; params = m.slice(1); break; }
  }
  if (!found) return fail(res, 404, `Не найдено: ${req.method} ${url.pathname}`);
  try {
    const user = found.signedIn ? currentUser(req) : null;
    if (found.signedIn && !user) return fail(res, 401, 'Требуется авторизация');
    let body = {};
    if (req.method === 'POST' || req.method === 'PUT') {
      try { body = await readBody(req); } catch { return fail(res, 400, 'Некорректный JSON'); }
    }
    await found.handler({ req, res, body, params, user, query: url.searchParams, base: `http://${req.headers.host}` });
  } catch (err) {
    fail(res, 500, err.message);
  }
});

const io = new Server(server);
io.use((socket, next) => {
  const raw = socket.handshake.auth?.token || socket.handshake.query?.token || '';
  try {
    socket.data.user = jwt.verify(String(raw).replace(/^Bearer\s+/i, ''), SECRET);
    next();
  } catch {
    next(new Error('unauthorized'));
  }
});

server.listen(PORT, HOST, () => {
  console.log(`Stand-in backend listening on http://${HOST}:${server.address().port}`);
});
