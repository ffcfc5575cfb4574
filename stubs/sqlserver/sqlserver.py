#!/usr/bin/env python3
"""SQL Server stand-in: a plain TDS 7.4 server on 127.0.0.1 that keeps each database as a SQLite
file (NAME.sqlite) in a data folder. It is NOT SQL Server and has NO security: any login is accepted,
nothing is encrypted. Run: python3 sqlserver.py --port PORT --data DIR
(prints "ready on 127.0.0.1:PORT" once listening;
--port 0 picks a free port; --exit-with-stdin stops it when its standard input closes)

T-SQL subset it carries (what the project sends; GO is split by the client):
- SQL batches and RPC: sp_executesql with int, bit, datetime, nvarchar, varbinary and image
  parameters; stored procedures with input and OUTPUT parameters (the return value is always 0);
  SET ...: no-ops, but SET NO_BROWSETABLE ON|OFF works.
- USE [db] / ChangeDatabase; CREATE DATABASE [x]; DROP DATABASE [x]; sp_who (spid, dbname...); KILL n;
  SELECT ... FROM sysdatabases (name, dbid, filename); SERVERPROPERTY('productversion');
  EXEC sp_addlogin ..., ALTER DATABASE ... SET ...: accepted, do nothing.
- CREATE TABLE with INT IDENTITY(1,1) PRIMARY KEY, INT, BIT, DATETIME, NVARCHAR(n), NTEXT, IMAGE,
  NULL/NOT NULL; text columns compare case-insensitively; INSERT, UPDATE, DELETE, SELECT as SQLite
  runs them, plus: N'..' literals, [brackets], SELECT TOP n (also SELECT TOP n * FROM (...) _t ORDER BY ..),
  SCOPE_IDENTITY().
- CREATE PROCEDURE name @p type [OUTPUT], ... AS body; the body is plain statements:
  SELECT @p = expr [, ...] [FROM ...] sets parameters, other statements use @params as bound values.
Not carried: transactions, DECLARE, SET @v, RETURN, IF/WHILE, cursors, triggers, ALTER/DROP PROCEDURE,
@@ variables, T-SQL functions other than SCOPE_IDENTITY() and SERVERPROPERTY('productversion')
(SQLite's work: COALESCE, LOWER, MIN, COUNT...), + on strings (use ||), CONVERT (use CAST),
a separate PRIMARY KEY constraint beside an IDENTITY column; foreign keys are not enforced;
SCOPE_IDENTITY() gives int.
"""
import argparse, datetime, os, re, socket, socketserver, sqlite3, struct, sys, threading

DATA = '.'
CONNS = {}
LOCK = threading.Lock()
NEXT_SPID = [51]
COLL = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
VERSION = '9.00.5000.00'
BASE = datetime.datetime(1900, 1, 1)

class SqlError(Exception):
	def __init__(self, msg, number=50000):
		Exception.__init__(self, msg)
		self.number = number

def db_path(name):
	for f in os.listdir(DATA):
		if f.lower() == name.lower() + '.sqlite':
			return os.path.join(DATA, f)
	return None

def bvar(s):
	return bytes([len(s)]) + s.encode('utf-16-le')

def usvar(s):
	return struct.pack('<H', len(s)) + s.encode('utf-16-le')

# ---- T-SQL tokens and translation ----
TOK = re.compile(r"N?'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|@\w+|\w+(?:\.\w+)*|<>|<=|>=|\S")

def tokens(sql):
	return [t for t in TOK.findall(sql) if not t.startswith('--')]

def up(t):
	return t.upper() if t else ''

def name_of(t):
	return t[1:-1] if t[:1] == '[' else t

STARTS = {'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'ALTER', 'EXEC', 'USE', 'KILL', 'SET', 'SELECT'}

def split(toks):
	out, cur, depth = [], [], 0
	for t in toks:
		u, first = up(t), up(cur[0]) if cur else ''
		if first == 'CREATE' and len(cur) > 1 and up(cur[1]) == 'PROCEDURE':
			cur.append(t)
			continue
		if t == ';' and depth == 0:
			if cur: out.append(cur)
			cur = []
			continue
		if depth == 0 and cur and u in STARTS:
			brk = True
			if u == 'SET' and first in ('UPDATE', 'ALTER'): brk = False
			# UNION ALL (DataSetBuilder.ParseUnion) and INSERT ... SELECT
			if u == 'SELECT' and (up(cur[-1]) == 'ALL' or first == 'INSERT' and not any(up(x) in ('SELECT', 'VALUES') for x in cur)): brk = False
			if brk:
				out.append(cur)
				cur = []
		if t == '(': depth += 1
		if t == ')': depth -= 1
		cur.append(t)
	if cur: out.append(cur)
	return out

TEXTTYPES = ('NVARCHAR', 'NTEXT')

def translate(toks, nullparams=False):
	"""T-SQL tokens to SQLite tokens; nullparams puts NULL for every @param."""
	out, limit, depth, i = [], None, 0, 0
	ddl = len(toks) > 1 and up(toks[0]) == 'CREATE' and up(toks[1]) == 'TABLE'
	while i < len(toks):
		t, u = toks[i], up(toks[i])
		nxt = up(toks[i + 1]) if i + 1 < len(toks) else ''
		if t[:2] == "N'": t = t[1:]
		elif t.startswith('@'):
			t = 'NULL' if nullparams else t.lower()
		elif u == 'SCOPE_IDENTITY' and nxt == '(':
			out.append('last_insert_rowid()')
			i = toks.index(')', i) + 1
			continue
		elif u == 'TOP' and out and up(out[-1]) == 'SELECT':
			limit = toks[i + 1]
			i += 2
			continue
		elif ddl and u == 'IDENTITY':
			# INT IDENTITY(1,1) PRIMARY KEY
			out[-1] = 'INTEGER'
			out.append('PRIMARY KEY AUTOINCREMENT')
			i = toks.index(')', i) + 3
			continue
		elif ddl and depth == 1 and u in TEXTTYPES and out[-1] not in ('(', ','):
			if nxt == '(':
				j = toks.index(')', i)
				t += '(' + ''.join(toks[i + 2:j]) + ')'
				i = j
			out.append(t + ' COLLATE NOCASE')
			i += 1
			continue
		if t == '(': depth += 1
		if t == ')': depth -= 1
		out.append(t)
		i += 1
	if limit: out.append('LIMIT ' + limit)
	return out

def join(toks):
	s = ''
	for t in toks:
		if s and not (t in ',)' or s.endswith('(') or (t == '(' and re.match(r'\w', s[-1]))):
			s += ' '
		s += t
	return s

# ---- TDS values ----
INTN, BITN, DATETIMN, NVARCHAR, BIGVARBIN, IMAGE = 0x26, 0x68, 0x6F, 0xE7, 0xA5, 0x22

def decltype_ti(decl):
	"""Maps a declared column type to a TYPE_INFO tuple (tds type, size), or None."""
	m = re.match(r'(\w+)(?:\((\d+)\))?', decl or '')
	if not m: return None
	b, n = m.group(1).upper(), m.group(2)
	if b in ('INT', 'INTEGER'): return (INTN, 4)
	if b == 'BIT': return (BITN, 1)
	if b == 'DATETIME': return (DATETIMN, 8)
	if b == 'IMAGE': return (BIGVARBIN, 0xFFFF)
	if b in TEXTTYPES: return (NVARCHAR, int(n) * 2 if n and int(n) <= 4000 else 0xFFFF)
	return None

def value_ti(vals):
	"""TYPE_INFO of a computed column, from its values."""
	if all(v is None or isinstance(v, int) for v in vals): return (INTN, 4)
	return (NVARCHAR, 8000)

def enc_ti(ti):
	t = ti[0]
	if t == NVARCHAR: return struct.pack('<BH', t, ti[1]) + COLL
	if t == BIGVARBIN: return struct.pack('<BH', t, ti[1])
	return bytes([t, ti[1]])

def plp(b):
	return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'

def enc_val(ti, v):
	t = ti[0]
	if t in (INTN, BITN, DATETIMN) and v is None: return b'\0'
	if t == INTN: return bytes([ti[1]]) + int(v).to_bytes(ti[1], 'little', signed=True)
	if t == BITN: return b'\x01' + bytes([1 if v else 0])
	if t == DATETIMN:
		d = datetime.datetime.fromisoformat(v) - BASE
		ticks = round((d.seconds + d.microseconds / 1e6) * 300)
		return b'\x08' + struct.pack('<iI', d.days, ticks)
	b = v if t == BIGVARBIN or v is None else str(v).encode('utf-16-le')
	if ti[1] == 0xFFFF: return b'\xff' * 8 if b is None else plp(b)
	return b'\xff\xff' if b is None else struct.pack('<H', len(b)) + b

class Reader:
	def __init__(self, data, pos=0):
		self.d, self.p = data, pos
	def take(self, n):
		b = self.d[self.p:self.p + n]
		self.p += n
		return b
	def u(self, fmt):
		v = struct.unpack_from('<' + fmt, self.d, self.p)
		self.p += struct.calcsize(fmt)
		return v[0]

	def typeinfo(self):
		t = self.u('B')
		if t in (INTN, BITN, DATETIMN): return (t, self.u('B'))
		if t == NVARCHAR:
			n = self.u('H')
			self.take(5)
			return (t, n)
		if t == BIGVARBIN: return (t, self.u('H'))
		if t == IMAGE: return (t, self.u('I'))
		raise SqlError('parameter type 0x%02X not supported by the stand-in' % t)

	def value(self, ti):
		t = ti[0]
		if t == IMAGE:
			n = self.u('I')
			return None if n == 0xFFFFFFFF else self.take(n)
		if t in (NVARCHAR, BIGVARBIN):
			if ti[1] == 0xFFFF:
				n = self.u('Q')
				if n == 0xFFFFFFFFFFFFFFFF: return None
				b = b''
				while True:
					c = self.u('I')
					if not c: break
					b += self.take(c)
			else:
				n = self.u('H')
				if n == 0xFFFF: return None
				b = self.take(n)
			return b.decode('utf-16-le') if t == NVARCHAR else b
		n = self.u('B')
		if not n: return None
		b = self.take(n)
		if t == INTN: return int.from_bytes(b, 'little', signed=len(b) > 1)
		if t == BITN: return 1 if b[0] else 0
		days, ticks = struct.unpack('<iI', b)
		d = BASE + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
		return d.strftime('%Y-%m-%d %H:%M:%S.%f')[:23]

# ---- server ----
class Session(socketserver.BaseRequestHandler):
	def setup(self):
		with LOCK:
			self.spid = NEXT_SPID[0]
			NEXT_SPID[0] += 1
			CONNS[self.spid] = self
		self.db, self.sql, self.psize, self.out, self.login_db = None, None, 4096, [], 'master'
		self.no_browsetable = False
		self.user, self.host = '', ''

	def finish(self):
		with LOCK:
			CONNS.pop(self.spid, None)
		if self.sql: self.sql.close()

	def recv(self, n):
		b = b''
		while len(b) < n:
			c = self.request.recv(n - len(b))
			if not c: raise EOFError
			b += c
		return b

	def handle(self):
		try:
			while True:
				data, typ, status = b'', None, 0
				while True:
					h = self.recv(8)
					typ, st, ln = h[0], h[1], struct.unpack('>H', h[2:4])[0]
					status |= st
					data += self.recv(ln - 8)
					if st & 1: break
				try:
					if status & 0x08 and self.db: self.reset()
					if typ == 0x12: self.prelogin()
					elif typ == 0x10 and not self.login(data):
						self.flush()
						break
					elif typ == 0x01: self.batch(data)
					elif typ == 0x03: self.rpc(data)
					elif typ == 0x06: self.done(0x20)
				except SqlError as e:
					self.error(e)
				except Exception as e:
					self.error(SqlError(str(e), errno(str(e))))
				self.flush()
		except (EOFError, OSError):
			pass

	def flush(self):
		b = b''.join(self.out)
		self.out = []
		size, pid = self.psize - 8, 1
		for i in range(0, max(len(b), 1), size):
			chunk = b[i:i + size]
			last = i + size >= len(b)
			self.request.sendall(struct.pack('>BBHHBB', 4, 1 if last else 0, len(chunk) + 8, self.spid, pid & 255, 0) + chunk)
			pid += 1

	def tok(self, t, body):
		self.out.append(bytes([t]) + struct.pack('<H', len(body)) + body)

	def envchange(self, typ, new, old):
		enc = (lambda v: bytes([len(v)]) + v) if typ == 7 else bvar
		self.tok(0xE3, bytes([typ]) + enc(new) + enc(old))

	def done(self, status=0, count=None, token=0xFD, cmd=0xC1):
		if count is not None: status |= 0x10
		self.out.append(struct.pack('<BHHQ', token, status, cmd, count or 0))

	def error(self, e, cls=16):
		self.tok(0xAA, struct.pack('<iBB', e.number, 1, cls) + usvar(str(e)) + bvar('sqlserver-stand-in') + bvar('') + struct.pack('<i', 1))
		self.done(0x02)

	def prelogin(self):
		opts = [(0, struct.pack('>BBHH', 9, 0, 5000, 0)), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
		off, head, body = 5 * len(opts) + 1, b'', b''
		for k, v in opts:
			head += struct.pack('>BHH', k, off + len(body), len(v))
			body += v
		self.out.append(head + b'\xff' + body)

	def login(self, data):
		self.psize = min(max(struct.unpack_from('<I', data, 8)[0], 512), 32767)
		def field(i):
			off, n = struct.unpack_from('<HH', data, 36 + 4 * i)
			return data[off:off + 2 * n].decode('utf-16-le')
		self.host, self.user, db = field(0), field(1), field(8) or 'master'
		if not db_path(db):
			self.error(SqlError('Cannot open database "%s" requested by the login. The login failed.' % db, 4060), 11)
			return False
		self.use(db, 'master')
		self.login_db = self.db
		self.envchange(7, COLL, b'')
		self.tok(0xAD, b'\x01' + bytes([0x74, 0, 0, 4]) + bvar('Microsoft SQL Server') + bytes([9, 0, 0x13, 0x88]))
		self.envchange(4, str(self.psize), str(self.psize))
		self.done()
		return True

	def use(self, name, old=None):
		p = db_path(name)
		if not p: raise SqlError("Database '%s' does not exist. Make sure that the name is entered correctly." % name, 911)
		if self.sql: self.sql.close()
		c = sqlite3.connect(p, isolation_level=None, timeout=30, check_same_thread=False)
		c.create_function('SERVERPROPERTY', 1, lambda name: VERSION if str(name).lower() == 'productversion' else None)
		self.sql, old = c, self.db if old is None else old
		self.db = os.path.basename(p)[:-7]
		self.envchange(1, self.db, old or self.db)

	def reset(self):
		self.no_browsetable = False
		self.use(self.login_db)
		self.out = []

	# ---- requests ----
	def batch(self, data):
		sql = data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')
		n = len(self.out)
		self.run(sql, {}, False)
		if len(self.out) > n and self.out[-1][0] == 0xFD:
			self.out[-1] = self.out[-1][:1] + struct.pack('<H', struct.unpack_from('<H', self.out[-1], 1)[0] & ~1) + self.out[-1][3:]
		else:
			self.done()

	def rpc(self, data):
		r = Reader(data, struct.unpack_from('<I', data)[0])
		while r.p < len(r.d):
			n = r.u('H')
			name = {10: 'sp_executesql'}.get(r.u('H'), '?') if n == 0xFFFF else r.take(2 * n).decode('utf-16-le')
			r.u('H')
			params = []
			while r.p < len(r.d) and r.d[r.p] not in (0x80, 0xFE, 0xFF):
				pname = r.take(2 * r.u('B')).decode('utf-16-le')
				flags = r.u('B')
				ti = r.typeinfo()
				params.append((pname, flags & 1, ti, r.value(ti)))
			if r.p < len(r.d): r.p += 1
			self.call(name.split('.')[-1].strip('[]'), params)

	def call(self, name, params):
		vals = {p[0].lstrip('@').lower(): p[3] for p in params}
		try:
			if name.lower() == 'sp_executesql':
				self.run(params[0][3], {p[0].lstrip('@').lower(): p[3] for p in params[2:]}, True)
			else:
				vals = self.exec_proc(name, vals)
		except Exception as e:
			self.error(e if isinstance(e, SqlError) else SqlError(str(e), errno(str(e))))
			self.out[-1] = struct.pack('<BHHQ', 0xFE, 0x02, 0xE0, 0)
			return
		self.out.append(struct.pack('<Bi', 0x79, 0))
		for i, (pname, out, ti, _) in enumerate(params):
			if out:
				self.out.append(struct.pack('<BH', 0xAC, i) + bvar(pname) + b'\x01' + struct.pack('<IH', 0, 1) + enc_ti(ti) + enc_val(ti, vals.get(pname.lstrip('@').lower())))
		self.out.append(struct.pack('<BHHQ', 0xFE, 0, 0xE0, 0))

	def exec_proc(self, name, args):
		"""Runs a stored procedure with args ({name: value}); returns the final parameter values."""
		low = name.lower()
		if low == 'sp_who':
			with LOCK:
				rows = [(s.spid, 0, 'runnable', s.user, s.host, 0, s.db, 'AWAITING COMMAND', 0) for s in CONNS.values()]
			cols = ['spid', 'ecid', 'status', 'loginame', 'hostname', 'blk', 'dbname', 'cmd', 'request_id']
			self.result(cols, [(INTN, 2), (INTN, 2), (NVARCHAR, 60), (NVARCHAR, 256), (NVARCHAR, 256), (NVARCHAR, 10), (NVARCHAR, 256), (NVARCHAR, 32), (INTN, 4)], rows, 0xFF)
			return {}
		if low == 'sp_addlogin':
			return {}
		row = self.sql.execute("SELECT params, body FROM __procs WHERE name = ?", (name,)).fetchone() if self.procs() else None
		if not row: raise SqlError("Could not find stored procedure '%s'." % name, 2812)
		env = dict.fromkeys(row[0].split())
		env.update((k, v) for k, v in args.items() if k in env)
		self.run(row[1], env, True)
		return env

	def run(self, sql, env, inproc):
		"""Runs T-SQL statements with env as the @variables."""
		for st in split(tokens(sql)):
			u = [up(t) for t in st]
			if u[0] == 'CREATE' and u[1] == 'PROCEDURE':
				self.create_proc(st)
				self.done(0, None, 0xFF if inproc else 0xFD, 0)
				continue
			self.statement(st, u, env, inproc)
			self.out[-1] = self.out[-1][:1] + struct.pack('<H', struct.unpack_from('<H', self.out[-1], 1)[0] | 1) + self.out[-1][3:]

	def statement(self, st, u, env, inproc):
		dtok = 0xFF if inproc else 0xFD
		k, k1 = u[0], u[1] if len(u) > 1 else ''
		if k == 'USE':
			self.use(name_of(st[1]))
		elif k == 'SET':
			if k1 == 'NO_BROWSETABLE': self.no_browsetable = u[2] == 'ON'
		elif k == 'ALTER' and k1 == 'DATABASE':
			pass
		elif k == 'EXEC':
			self.exec_proc(name_of(st[1]), {})
		elif k == 'KILL':
			s = CONNS.get(int(st[1]))
			if not s: raise SqlError('Process ID %s is not an active process ID.' % st[1], 6106)
			try:
				s.request.shutdown(socket.SHUT_RDWR)
			except OSError:
				pass
		elif k in ('CREATE', 'DROP') and k1 == 'DATABASE':
			name = name_of(st[2])
			p = db_path(name)
			if k == 'CREATE':
				if p: raise SqlError("Database '%s' already exists. Choose a different database name." % name, 1801)
				sqlite3.connect(os.path.join(DATA, name + '.sqlite')).close()
			else:
				if not p: raise SqlError("Cannot drop the database '%s', because it does not exist or you do not have permission." % name, 3701)
				if self.db.lower() == name.lower(): raise SqlError("Cannot drop database \"%s\" because it is currently in use." % name, 3702)
				for x in ('', '-journal', '-wal', '-shm'):
					if os.path.exists(p + x): os.remove(p + x)
		elif k == 'SELECT' and len(st) > 2 and st[1].startswith('@') and st[2] == '=':
			self.assign(st, env)
		elif k == 'SELECT':
			self.select(st, env, dtok)
			return
		else:
			cur = self.sql.execute(join(translate(st)), env)
			self.done(0, cur.rowcount if k in ('INSERT', 'UPDATE', 'DELETE') else None, dtok, {'INSERT': 0xC3, 'UPDATE': 0xC5, 'DELETE': 0xC4}.get(k, 0))
			return
		self.done(0, None, dtok, 0)

	def assign(self, st, env):
		t = translate(st)
		i, names, exprs = 1, [], []
		head = t[:i]
		while i < len(t) and t[i].startswith('@') and t[i + 1] == '=':
			j, d = i + 2, 0
			while j < len(t) and not (d == 0 and (t[j] == ',' or up(t[j]) in ('FROM', 'WHERE', 'ORDER', 'GROUP'))):
				d += {'(': 1, ')': -1}.get(t[j], 0)
				j += 1
			names.append(t[i][1:].lower())
			exprs.append(join(t[i + 2:j]))
			i = j + 1 if j < len(t) and t[j] == ',' else j
		rows = self.sql.execute(join(head) + ' ' + ', '.join(exprs) + ' ' + join(t[i:]), env).fetchall()
		if rows:
			for n, v in zip(names, rows[-1]): env[n] = v

	def sysdatabases(self):
		self.sql.execute('CREATE TEMP TABLE IF NOT EXISTS sysdatabases (name NVARCHAR(128) COLLATE NOCASE, dbid INT, filename NVARCHAR(260))')
		self.sql.execute('DELETE FROM temp.sysdatabases')
		for i, f in enumerate(sorted(os.listdir(DATA))):
			if f.endswith('.sqlite'): self.sql.execute('INSERT INTO temp.sysdatabases VALUES (?, ?, ?)', (f[:-7], i + 1, os.path.join(DATA, f)))

	def select(self, st, env, dtok):
		if 'SYSDATABASES' in (up(t) for t in st): self.sysdatabases()
		cur = self.sql.execute(join(translate(st)), env)
		self.send_rows(cur, st, env, dtok)

	def send_rows(self, cur, st, env, dtok):
		names = [d[0] for d in cur.description]
		rows = cur.fetchall()
		decl = [None] * len(names)
		try:
			self.sql.execute('CREATE TEMP VIEW __v AS ' + join(translate(st, True)))
			try:
				decl = [r[2] for r in self.sql.execute('PRAGMA temp.table_info(__v)')]
			finally:
				self.sql.execute('DROP VIEW temp.__v')
		except sqlite3.Error:
			pass
		tis = []
		for i, d in enumerate(decl):
			col = [r[i] for r in rows]
			ti = decltype_ti(d) or value_ti(col)
			if ti[0] == NVARCHAR and ti[1] != 0xFFFF and any(v is not None and len(str(v)) * 2 > ti[1] for v in col):
				ti = (NVARCHAR, 0xFFFF)
			tis.append(ti)
		self.result(names, tis, rows, dtok, self.origin(st))

	def origin(self, st):
		"""For SELECT ... FROM one table: (table, {column: (name, pk, identity, notnull)}), else None."""
		u = [up(t) for t in st]
		if u.count('FROM') != 1 or 'JOIN' in u or 'UNION' in u: return None
		i = u.index('FROM') + 1
		if i >= len(st) or st[i] == '(' or ',' in u[i:i + 3]: return None
		t = name_of(st[i])
		cols = self.sql.execute('PRAGMA table_info("%s")' % t.replace('"', '')).fetchall()
		pks = [c for c in cols if c[5]]
		return (t, {c[1].lower(): (c[1], c[5], len(pks) == 1 and c[5] and c[2].upper() == 'INTEGER', c[3] or c[5]) for c in cols}) if cols else None

	def result(self, names, tis, rows, dtok, origin=None):
		meta = struct.pack('<BH', 0x81, len(names))
		info = struct.pack('<BH', 0xA4, len(origin[0]) * 2 + 3) + b'\x01' + usvar(origin[0]) if origin and self.no_browsetable else b''
		colinfo, skip = b'', []
		for i, (n, ti) in enumerate(zip(names, tis)):
			c = origin[1].get(n.lower()) if origin else None
			notnull = c and c[3] and all(r[i] is not None for r in rows)
			skip.append(1 if notnull and ti[0] in (INTN, BITN, DATETIMN) else 0)
			meta += struct.pack('<IH', 0, 0x08 | (0x10 if c and c[2] else 0) | (0 if notnull else 1)) + enc_ti(ti) + bvar(n[:128])
			colinfo += bytes([i + 1, 1 if c else 0, (0x08 if c[1] else 0) if c else 0x04])
		if info:
			meta += info + struct.pack('<BH', 0xA5, len(colinfo)) + colinfo
		out = [meta]
		for r in rows:
			out.append(b'\xd1' + b''.join(enc_val(ti, v)[k:] for ti, v, k in zip(tis, r, skip)))
		self.out.append(b''.join(out))
		self.done(0, len(rows), dtok, 0xC1)

	def procs(self):
		return self.sql.execute("SELECT 1 FROM sqlite_master WHERE name = '__procs'").fetchone()

	def create_proc(self, st):
		name, params, i = name_of(st[2]), [], 3
		while up(st[i]) != 'AS':
			if st[i].startswith('@'): params.append(st[i][1:].lower())
			i += 1
		self.sql.execute('CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)')
		if self.sql.execute('SELECT 1 FROM __procs WHERE name = ?', (name,)).fetchone():
			raise SqlError("There is already an object named '%s' in the database." % name, 2714)
		self.sql.execute('INSERT INTO __procs VALUES (?, ?, ?)', (name, ' '.join(params), join(st[i + 1:])))

def errno(msg):
	for k, v in (('no such table', 208), ('no such column', 207), ('UNIQUE constraint', 2627), ('NOT NULL constraint', 515), ('syntax error', 102), ('already exists', 2714)):
		if k in msg: return v
	return 50000

class Server(socketserver.ThreadingTCPServer):
	daemon_threads = True
	allow_reuse_address = True

def main():
	global DATA
	a = argparse.ArgumentParser(description='SQL Server stand-in (TDS over SQLite)')
	a.add_argument('--port', type=int, default=1433)
	a.add_argument('--data', default='sqldata')
	a.add_argument('--exit-with-stdin', action='store_true', help='stop when standard input closes (the starter is gone)')
	args = a.parse_args()
	DATA = os.path.abspath(args.data)
	os.makedirs(DATA, exist_ok=True)
	if not db_path('master'): sqlite3.connect(os.path.join(DATA, 'master.sqlite')).close()
	srv = Server(('127.0.0.1', args.port), Session)
	print('sqlserver stand-in ready on 127.0.0.1:%d, data in %s' % (srv.server_address[1], DATA), flush=True)
	if args.exit_with_stdin:
		threading.Thread(target=lambda: (sys.stdin.read(), os._exit(0)), daemon=True).start()
	srv.serve_forever()

if __name__ == '__main__':
	main()
