#!/usr/bin/env python3
"""SQL Server stand-in: a plain TDS 7.4 server on 127.0.0.1 that keeps each database as a SQLite
file (NAME.sqlite) in a data folder. It is NOT SQL Server and has NO security: any login is accepted,
nothing is encrypted. Run: python3 sqlserver.py --port PORT --data DIR
(prints "ready on 127.0.0.1:PORT" once listening;
--port 0 picks a free port; --exit-with-stdin stops it when its standard input closes)

T-SQL subset it carries (scripts of the project use only this; GO is split by the client):
- SQL batches and RPC: sp_executesql with typed parameters, named stored procedures with input,
  OUTPUT and return-value parameters; SET ... (no-ops, SET NOCOUNT ON|OFF and SET @p = expr work).
- USE [db] / ChangeDatabase; CREATE DATABASE [x]; DROP DATABASE [x]; sp_who (spid, dbname...); KILL n;
  SELECT name FROM sysdatabases ...; SERVERPROPERTY('productversion'); CREATE LOGIN, sp_addlogin,
  ALTER DATABASE ... SET ...: accepted, do nothing.
- CREATE TABLE with INT IDENTITY(1,1) PRIMARY KEY, INT, BIGINT, BIT, FLOAT, DECIMAL(p,s), DATETIME,
  NVARCHAR(n|MAX), NTEXT, VARBINARY, IMAGE, NULL/NOT NULL, DEFAULT; text columns compare case-insensitively;
  CREATE [UNIQUE] INDEX; DROP TABLE; INSERT, UPDATE, DELETE, SELECT as SQLite runs them, plus:
  N'..' literals, [brackets], dbo. prefixes, TOP n (also in SELECT TOP n * FROM (...) _t ORDER BY ..),
  GETUTCDATE(), GETDATE(), SCOPE_IDENTITY(), @@IDENTITY, @@ROWCOUNT, ISNULL(), LEN(), NEWID().
- CREATE PROCEDURE name @p type [= default] [OUTPUT], ... AS body (ALTER/DROP PROCEDURE too); the body
  is plain statements: SELECT @p = expr [, ...] [FROM ...] sets parameters, RETURN [expr] ends it with
  a return value, other statements use @params as bound values. DECLARE @v type [= expr] works;
  EXEC name [@p =] value, ... runs a procedure from a batch.
- Transactions: BEGIN TRAN, COMMIT, ROLLBACK and SqlConnection.BeginTransaction.
Not carried: IF/WHILE, cursors, triggers, + on strings (use ||), CONVERT (use CAST),
a separate PRIMARY KEY constraint beside an IDENTITY column; foreign keys are not enforced;
SCOPE_IDENTITY() gives int. Set SQLSTANDIN_TRACE=1 to print each batch, RPC call and error on stderr.
"""
import argparse, datetime, decimal, os, re, socket, socketserver, sqlite3, struct, sys, threading, uuid

DATA = '.'
TRACE = os.environ.get('SQLSTANDIN_TRACE')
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
	b = s.encode('utf-16-le')
	return bytes([len(s)]) + b

def usvar(s):
	return struct.pack('<H', len(s)) + s.encode('utf-16-le')

# ---- T-SQL tokens and translation ----
TOK = re.compile(r"[Nn]?'(?:[^']|'')*'|\[[^\]]*\]|\"[^\"]*\"|--[^\n]*|/\*.*?\*/|@@?\w+|\w+(?:\.\w+)*|<>|!=|<=|>=|\S", re.S)

def tokens(sql):
	return [t for t in TOK.findall(sql) if not t.startswith('--') and not t.startswith('/*')]

def up(t):
	return t.upper() if t else ''

def name_of(t):
	return t[1:-1] if t[:1] in '["' else t

STARTS = {'INSERT', 'UPDATE', 'DELETE', 'CREATE', 'DROP', 'ALTER', 'DECLARE', 'EXEC', 'EXECUTE', 'USE', 'KILL',
	'PRINT', 'TRUNCATE', 'RETURN', 'BEGIN', 'COMMIT', 'ROLLBACK', 'SET', 'SELECT', 'IF', 'GRANT'}

def split(toks):
	out, cur, depth = [], [], 0
	for i, t in enumerate(toks):
		u, first = up(t), up(cur[0]) if cur else ''
		if first in ('CREATE', 'ALTER') and len(cur) > 1 and up(cur[1]) in ('PROC', 'PROCEDURE'):
			cur.append(t)
			continue
		if t == ';' and depth == 0:
			if cur: out.append(cur)
			cur = []
			continue
		if depth == 0 and cur and u in STARTS:
			prev = up(cur[-1])
			brk = True
			if u == 'SET' and first in ('UPDATE', 'ALTER'): brk = False
			if u in ('INSERT', 'UPDATE', 'DELETE') and prev in ('ON', 'FOR', ',') and first != 'SET': brk = False
			if u == 'SELECT' and (prev in ('UNION', 'ALL', 'EXCEPT', 'INTERSECT', '(') or first in ('INSERT', 'WITH', 'CREATE')
					and not any(up(x) in ('SELECT', 'VALUES') for x in cur)): brk = False
			if u == 'IF' and prev in ('TABLE', 'VIEW', 'INDEX', 'PROCEDURE', 'PROC', 'DATABASE', 'TRIGGER'): brk = False
			if brk:
				out.append(cur)
				cur = []
		if t == '(': depth += 1
		if t == ')': depth -= 1
		cur.append(t)
	if cur: out.append(cur)
	return out

TEXTTYPES = {'NVARCHAR', 'VARCHAR', 'NCHAR', 'CHAR', 'NTEXT', 'TEXT', 'SYSNAME', 'XML', 'UNIQUEIDENTIFIER'}

def translate(toks, nullparams=False):
	toks = list(toks)
	out = []
	ddl = len(toks) > 1 and up(toks[0]) in ('CREATE', 'ALTER') and up(toks[1]) == 'TABLE'
	limits = []  # (depth, n)
	depth = 0
	i = 0
	while i < len(toks):
		t, u = toks[i], up(toks[i])
		coltype = ddl and depth == (0 if up(toks[0]) == 'ALTER' else 1) and out and out[-1] not in ('(', ',')
		if coltype and t[:1] == '[' and decltype_ti(t[1:-1]):
			t, u = t[1:-1], up(t[1:-1])
		nxt = up(toks[i + 1]) if i + 1 < len(toks) else ''
		if t[:2] in ("N'", "n'"): t = t[1:]
		elif t.startswith('@@'):
			t = {'@@IDENTITY': 'last_insert_rowid()', '@@ROWCOUNT': 'changes()', '@@VERSION': "'" + VERSION + "'",
				'@@TRANCOUNT': '0'}.get(u, t)
		elif t.startswith('@'):
			t = 'NULL' if nullparams else t.lower()
		elif u in ('DBO', '[DBO]') and nxt == '.':
			i += 2
			continue
		elif u.startswith('DBO.'):
			t = t[4:]
		elif u == 'SCOPE_IDENTITY' and nxt == '(':
			j = toks.index(')', i)
			out.append('last_insert_rowid()')
			i = j + 1
			continue
		elif u == 'ISNULL' and nxt == '(': t = 'IFNULL'
		elif u == 'LEN' and nxt == '(': t = 'LENGTH'
		elif u == 'TOP' and out and up(out[-1]) in ('SELECT', 'DISTINCT'):
			if nxt == '(':
				n, i = toks[i + 2], i + 4
			else:
				n, i = toks[i + 1], i + 2
			if i < len(toks) and up(toks[i]) == 'PERCENT': i += 1
			if n.startswith('@'): n = 'NULL' if nullparams else n.lower()
			limits.append((depth, n))
			continue
		elif u in ('CLUSTERED', 'NONCLUSTERED'):
			i += 1
			continue
		elif u in ('ON', 'TEXTIMAGE_ON') and nxt == '[PRIMARY]' and depth == 0:
			i += 2
			continue
		elif u == 'COLLATE' and ddl:
			i += 2
			continue
		elif ddl and u == 'IDENTITY':
			if nxt == '(':
				i = toks.index(')', i)
			j = len(out) - 1
			while j >= 0 and up(out[j]) not in ('INT', 'INTEGER', 'BIGINT', 'SMALLINT'): j -= 1
			if j >= 0: out[j] = 'INTEGER'
			k = i + 1
			while k < len(toks) and up(toks[k]) in ('NOT', 'NULL'): k += 1
			if up(toks[k]) == 'PRIMARY' if k < len(toks) else False:
				i = k + 2
			else:
				i += 1
			out.append('PRIMARY KEY AUTOINCREMENT')
			continue
		elif ddl and u == 'DEFAULT' and i + 2 < len(toks) and toks[i + 2] == '(' and re.match(r'\w+$', toks[i + 1]):
			j, d = i + 2, 0
			while True:
				d += {'(': 1, ')': -1}.get(toks[j], 0)
				if d == 0: break
				j += 1
			out.append('DEFAULT (' + ' '.join(translate(toks[i + 1:j + 1])) + ')')
			i = j + 1
			continue
		elif coltype and u in TEXTTYPES | {'VARBINARY', 'BINARY'}:
			if nxt == '(':
				j = toks.index(')', i)
				t = t + ('' if up(toks[i + 2]) == 'MAX' else '(' + ''.join(toks[i + 2:j]) + ')')
				i = j
			out.append(t if 'BINARY' in u else t + ' COLLATE NOCASE')
			i += 1
			continue
		if t == '(': depth += 1
		if t == ')':
			while limits and limits[-1][0] == depth:
				out.append('LIMIT ' + limits.pop()[1])
			depth -= 1
		out.append(t)
		i += 1
	while limits:
		out.append('LIMIT ' + limits.pop()[1])
	return out

def join(toks):
	s = ''
	for t in toks:
		if s and not (t in ',)' or s.endswith('(') or (t == '(' and re.match(r'\w', s[-1]))):
			s += ' '
		s += t
	return s

# ---- TDS values ----
INTN, BITN, FLTN, DECN, DATETIMN, NVARCHAR, BIGVARBIN = 0x26, 0x68, 0x6D, 0x6A, 0x6F, 0xE7, 0xA5
FIXED = {0x30: (INTN, 1), 0x34: (INTN, 2), 0x38: (INTN, 4), 0x7F: (INTN, 8), 0x32: (BITN, 1), 0x3E: (FLTN, 8), 0x3B: (FLTN, 4),
	0x3D: (DATETIMN, 8), 0x3A: (DATETIMN, 4), 0x3C: (0x6E, 8), 0x7A: (0x6E, 4)}

def norm(ti):
	return {0x63: (NVARCHAR, 0xFFFF), 0x23: (0xA7, 0xFFFF), 0x22: (BIGVARBIN, 0xFFFF), 0x28: (DATETIMN, 8), 0x2A: (DATETIMN, 8), 0x2B: (DATETIMN, 8)}.get(ti[0], ti)

def decltype_ti(decl):
	"""Maps a declared column type to a TYPE_INFO tuple (tds type, size, precision, scale), or None."""
	m = re.match(r'\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+))?\s*\))?', decl or '')
	if not m: return None
	b, a1, a2 = m.group(1).upper(), m.group(2), m.group(3)
	if b in ('INT', 'INTEGER'): return (INTN, 4)
	if b == 'BIGINT': return (INTN, 8)
	if b == 'SMALLINT': return (INTN, 2)
	if b == 'TINYINT': return (INTN, 1)
	if b == 'BIT': return (BITN, 1)
	if b in ('FLOAT', 'REAL', 'DOUBLE'): return (FLTN, 8)
	if b in ('DECIMAL', 'NUMERIC', 'MONEY', 'SMALLMONEY'):
		if b.endswith('MONEY'): return (DECN, 17, 19, 4)
		return (DECN, 17, int(a1 or 18), int(a2 or 0))
	if b in ('DATETIME', 'SMALLDATETIME', 'DATE', 'DATETIME2'): return (DATETIMN, 8)
	if b in TEXTTYPES: return (NVARCHAR, int(a1) * 2 if a1 and a1.isdigit() and int(a1) <= 4000 else 0xFFFF)
	if b in ('IMAGE', 'VARBINARY', 'BINARY', 'BLOB', 'TIMESTAMP', 'ROWVERSION'):
		return (BIGVARBIN, int(a1) if a1 and a1.isdigit() and int(a1) <= 8000 else 0xFFFF)
	return None

def commas(toks):
	parts, cur, d = [], [], 0
	for t in toks:
		d += {'(': 1, ')': -1}.get(t, 0)
		if t == ',' and d == 0:
			parts.append(cur)
			cur = []
		else:
			cur.append(t)
	return parts + [cur] if cur else parts

DATELIKE = re.compile(r'\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$')

def value_ti(vals):
	kinds = {type(v) for v in vals if v is not None}
	if not kinds: return (INTN, 4)
	if kinds == {str} and all(DATELIKE.match(v) for v in vals if v is not None): return (DATETIMN, 8)
	if kinds <= {int, bool} and kinds:
		return (INTN, 4) if all(-2**31 <= v < 2**31 for v in vals if v is not None) else (INTN, 8)
	if kinds <= {int, float} and kinds: return (FLTN, 8)
	if kinds == {bytes}: return (BIGVARBIN, 0xFFFF)
	return (NVARCHAR, 8000)

def enc_ti(ti):
	t = ti[0]
	if t in (INTN, BITN, FLTN, DATETIMN, 0x6E): return bytes([t, ti[1]])
	if t in (DECN, 0x6C): return bytes([t, ti[1], ti[2], ti[3]])
	if t in (NVARCHAR, 0xEF, 0xA7, 0xAF): return struct.pack('<BH', t, ti[1]) + COLL
	if t in (BIGVARBIN, 0xAD): return struct.pack('<BH', t, ti[1])
	if t == 0x24: return bytes([t, 16])
	return enc_ti((NVARCHAR, 0xFFFF))

def to_dt(v):
	if isinstance(v, datetime.datetime): return v
	if isinstance(v, (int, float)): return BASE + datetime.timedelta(days=v)
	s = v.decode() if isinstance(v, bytes) else str(v)
	return datetime.datetime.fromisoformat(s.strip().replace('T', ' ').rstrip('Z'))

def plp(b):
	return struct.pack('<Q', len(b)) + (struct.pack('<I', len(b)) + b if b else b'') + b'\0\0\0\0'

def enc_val(ti, v):
	t = ti[0]
	if t in (INTN, BITN, FLTN, DATETIMN, DECN, 0x6C, 0x6E, 0x24) and v is None: return b'\0'
	if t == INTN:
		if isinstance(v, (str, bytes)): v = int(float(v))
		return bytes([ti[1]]) + int(v).to_bytes(ti[1], 'little', signed=True)
	if t == BITN:
		if isinstance(v, str): v = v.lower() not in ('0', 'false', '')
		return b'\x01' + bytes([1 if v else 0])
	if t == FLTN: return b'\x08' + struct.pack('<d', float(v))
	if t in (DECN, 0x6C):
		d = decimal.Decimal(str(v)).scaleb(ti[3]).to_integral_value()
		return bytes([17, 1 if d >= 0 else 0]) + int(abs(d)).to_bytes(16, 'little')
	if t == 0x6E:
		n = int(decimal.Decimal(str(v)).scaleb(4))
		return b'\x08' + struct.pack('<iI', n >> 32, n & 0xFFFFFFFF) if ti[1] == 8 else b'\x04' + struct.pack('<i', n)
	if t == 0x24: return b'\x10' + uuid.UUID(str(v)).bytes_le
	if t == DATETIMN:
		d = to_dt(v) - BASE
		ticks = round((d.seconds + d.microseconds / 1e6) * 300)
		return b'\x08' + struct.pack('<iI', d.days, ticks)
	if t in (BIGVARBIN, 0xAD):
		b = None if v is None else v if isinstance(v, bytes) else str(v).encode()
	else:
		b = None if v is None else (v.decode('utf-8', 'replace') if isinstance(v, bytes) else
			v.strftime('%Y-%m-%d %H:%M:%S') if isinstance(v, datetime.datetime) else str(v)).encode('utf-16-le' if t in (NVARCHAR, 0xEF) else 'cp1252', 'replace')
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
		if t in FIXED: return FIXED[t] + ('fixed',)
		if t in (INTN, BITN, FLTN, DATETIMN, 0x6E, 0x24): return (t, self.u('B'))
		if t in (DECN, 0x6C): return (t, self.u('B'), self.u('B'), self.u('B'))
		if t in (0x28,): return (t, 3)
		if t in (0x29, 0x2A, 0x2B): return (t, self.u('B'))
		if t in (NVARCHAR, 0xEF, 0xA7, 0xAF):
			n = self.u('H')
			self.take(5)
			return (t, n)
		if t in (BIGVARBIN, 0xAD): return (t, self.u('H'))
		if t in (0x23, 0x63, 0x22):
			n = self.u('I')
			if t != 0x22: self.take(5)
			return (t, n, 'text')
		raise SqlError('parameter type 0x%02X not supported by the stand-in' % t)

	def value(self, ti):
		t = ti[0]
		if len(ti) > 2 and ti[2] == 'fixed':
			b = self.take(ti[1])
		elif len(ti) > 2 and ti[2] == 'text':
			n = self.u('I')
			if n == 0xFFFFFFFF: return None
			b = self.take(n)
		elif t in (NVARCHAR, 0xEF, 0xA7, 0xAF, BIGVARBIN, 0xAD):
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
		else:
			n = self.u('B')
			if not n: return None
			b = self.take(n)
		if t == INTN: return int.from_bytes(b, 'little', signed=len(b) > 1)
		if t == BITN: return 1 if b[0] else 0
		if t == FLTN: return struct.unpack('<d' if len(b) == 8 else '<f', b)[0]
		if t in (DECN, 0x6C):
			d = decimal.Decimal(int.from_bytes(b[1:], 'little')).scaleb(-ti[3]) * (1 if b[0] else -1)
			return int(d) if d == int(d) else float(d)
		if t == 0x6E:
			n = struct.unpack('<q', b[4:] + b[:4])[0] if len(b) == 8 else struct.unpack('<i', b)[0]
			return n / 10000
		if t == DATETIMN:
			if len(b) == 4:
				days, mins = struct.unpack('<HH', b)
				d = BASE + datetime.timedelta(days=days, minutes=mins)
			else:
				days, ticks = struct.unpack('<iI', b)
				d = BASE + datetime.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
			return d.strftime('%Y-%m-%d %H:%M:%S.%f')[:23]
		if t in (0x28, 0x2A, 0x2B):
			b = b[:-2] if t == 0x2B else b
			sec = int.from_bytes(b[:-3], 'little') / 10 ** ti[1] if t != 0x28 else 0
			d = datetime.datetime(1, 1, 1) + datetime.timedelta(days=int.from_bytes(b[-3:], 'little'), seconds=sec)
			return d.strftime('%Y-%m-%d %H:%M:%S.%f')[:23]
		if t == 0x24: return str(uuid.UUID(bytes_le=b)).upper()
		if t in (NVARCHAR, 0xEF, 0x63): return b.decode('utf-16-le')
		if t in (0xA7, 0xAF, 0x23): return b.decode('cp1252')
		return b

# ---- server ----
def now_utc():
	return datetime.datetime.utcnow().strftime('%Y-%m-%d %H:%M:%S.%f')[:23]

def serverproperty(name):
	return {'productversion': VERSION, 'productlevel': 'RTM', 'edition': 'Stand-in', 'servername': socket.gethostname(),
		'machinename': socket.gethostname(), 'collation': 'SQL_Latin1_General_CP1_CI_AS'}.get(str(name).lower())

class Session(socketserver.BaseRequestHandler):
	def setup(self):
		with LOCK:
			self.spid = NEXT_SPID[0]
			NEXT_SPID[0] += 1
			CONNS[self.spid] = self
		self.db, self.sql, self.psize, self.nocount, self.out, self.login_db = None, None, 4096, False, [], 'master'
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
					elif typ == 0x0E: self.tm(data)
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
		enc = (lambda v: bytes([len(v)]) + v) if typ in (7, 8, 9, 10) else bvar
		self.tok(0xE3, bytes([typ]) + enc(new) + enc(old))

	def done(self, status=0, count=None, token=0xFD, cmd=0xC1):
		if count is not None and not self.nocount: status |= 0x10
		self.out.append(struct.pack('<BHHQ', token, status, cmd, count or 0))

	def error(self, e, cls=16, token=0xAA):
		if TRACE: print(self.spid, 'error', e, file=sys.stderr, flush=True)
		self.tok(token, struct.pack('<iBB', e.number, 1, cls) + usvar(str(e)) + bvar('sqlserver-stand-in') + bvar('') + struct.pack('<i', 1))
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
		c.create_function('GETUTCDATE', 0, now_utc)
		c.create_function('GETDATE', 0, lambda: datetime.datetime.now().strftime('%Y-%m-%d %H:%M:%S.%f')[:23])
		c.create_function('NEWID', 0, lambda: str(uuid.uuid4()).upper())
		c.create_function('SERVERPROPERTY', 1, serverproperty)
		c.create_function('DB_NAME', 0, lambda: self.db)
		self.sql, old = c, self.db if old is None else old
		self.db = os.path.basename(p)[:-7]
		self.envchange(1, self.db, old or self.db)

	def reset(self):
		self.nocount = self.no_browsetable = False
		self.use(self.login_db)
		self.out = []

	def tm(self, data):
		r = Reader(data, struct.unpack_from('<I', data)[0])
		kind = r.u('H')
		desc = struct.pack('<Q', self.spid)
		if kind == 5:
			self.sql.execute('BEGIN')
			self.envchange(8, desc, b'')
		elif kind in (7, 8):
			if self.sql.in_transaction: self.sql.execute('COMMIT' if kind == 7 else 'ROLLBACK')
			self.envchange(kind + 2, b'', desc)
		self.done()

	# ---- requests ----
	def batch(self, data):
		sql = data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')
		if TRACE: print(self.spid, 'batch', sql, file=sys.stderr, flush=True)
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
		if TRACE: print(self.spid, 'rpc', name, [p[0] for p in params], file=sys.stderr, flush=True)
		ret = 0
		try:
			if name.lower() == 'sp_executesql':
				ret = self.run(params[0][3], {p[0].lstrip('@').lower(): p[3] for p in params[2:]}, True, vals)
			else:
				ret = self.exec_proc(name, [(p[0], p[3]) for p in params], vals)
		except Exception as e:
			self.error(e if isinstance(e, SqlError) else SqlError(str(e), errno(str(e))))
			self.out[-1] = struct.pack('<BHHQ', 0xFE, 0x02, 0xE0, 0)
			return
		self.out.append(struct.pack('<Bi', 0x79, int(ret or 0)))
		for i, (pname, out, ti, _) in enumerate(params):
			if out:
				self.out.append(struct.pack('<BH', 0xAC, i) + bvar(pname) + b'\x01' + struct.pack('<IH', 0, 1) + enc_ti(norm(ti)) + enc_val(norm(ti), vals.get(pname.lstrip('@').lower())))
		self.out.append(struct.pack('<BHHQ', 0xFE, 0, 0xE0, 0))

	def exec_proc(self, name, args, outvals):
		"""Runs a stored procedure; args are (name or '', value); outvals receives the final parameter values."""
		low = name.lower()
		if low == 'sp_who':
			with LOCK:
				rows = [(s.spid, 0, 'runnable', s.user, s.host, 0, s.db, 'AWAITING COMMAND', 0) for s in CONNS.values()]
			cols = ['spid', 'ecid', 'status', 'loginame', 'hostname', 'blk', 'dbname', 'cmd', 'request_id']
			self.result(cols, [(INTN, 2), (INTN, 2), (NVARCHAR, 60), (NVARCHAR, 256), (NVARCHAR, 256), (NVARCHAR, 10), (NVARCHAR, 256), (NVARCHAR, 32), (INTN, 4)], rows, 0xFF)
			return 0
		if low in ('sp_addlogin', 'sp_grantlogin', 'sp_grantdbaccess', 'sp_addrolemember', 'sp_defaultdb', 'sp_adduser', 'sp_addsrvrolemember', 'sp_changedbowner'):
			return 0
		row = self.sql.execute("SELECT params, body FROM __procs WHERE name = ?", (name,)).fetchone() if self.procs() else None
		if not row: raise SqlError("Could not find stored procedure '%s'." % name, 2812)
		decl = eval(row[0])
		env = {}
		for pn, default in decl:
			env[pn] = self.scalar(default, {}) if default is not None else None
		for i, (an, v) in enumerate(args):
			key = an.lstrip('@').lower() if an else decl[i][0]
			if key in env: env[key] = v
		nc = self.nocount
		ret = self.run(row[1], env, True)
		self.nocount = nc
		outvals.update(env)
		return ret

	def scalar(self, expr_toks, env):
		if isinstance(expr_toks, str): expr_toks = tokens(expr_toks)
		return self.sql.execute('SELECT ' + join(translate(expr_toks)), env).fetchone()[0]

	def run(self, sql, env, inproc, outvals=None):
		"""Runs T-SQL statements with env as the @variables; returns the RETURN value, if any."""
		stmts = split(tokens(sql)) if isinstance(sql, str) else sql
		for st in stmts:
			u = [up(t) for t in st]
			if u[0] in ('CREATE', 'ALTER') and u[1] in ('PROC', 'PROCEDURE'):
				self.create_proc(st, u[0] == 'ALTER')
				self.done(0, None, 0xFF if inproc else 0xFD, 0)
				continue
			if u[0] == 'RETURN':
				v = self.scalar(st[1:], env) if len(st) > 1 else 0
				if outvals is not None: outvals.update(env)
				return v
			self.statement(st, u, env, inproc)
			self.out[-1] = self.out[-1][:1] + struct.pack('<H', struct.unpack_from('<H', self.out[-1], 1)[0] | 1) + self.out[-1][3:]
		if outvals is not None: outvals.update(env)
		return 0

	def statement(self, st, u, env, inproc):
		dtok = 0xFF if inproc else 0xFD
		k, k1 = u[0], u[1] if len(u) > 1 else ''
		if k == 'USE':
			self.use(name_of(st[1]))
		elif k == 'SET':
			if st[1].startswith('@'):
				env[st[1][1:].lower()] = self.scalar(st[3:], env)
			elif k1 in ('NOCOUNT', 'NO_BROWSETABLE'):
				setattr(self, k1.lower(), u[2] == 'ON')
		elif k in ('PRINT', 'GRANT') or k == 'ALTER' and k1 == 'DATABASE' or k1 in ('LOGIN', 'USER') and k in ('CREATE', 'ALTER', 'DROP'):
			pass
		elif k == 'DECLARE':
			for part in commas(st[1:]):
				env[part[0][1:].lower()] = self.scalar(part[part.index('=') + 1:], env) if '=' in part else None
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
		elif k == 'DROP' and k1 in ('PROC', 'PROCEDURE'):
			if not self.procs() or not self.sql.execute('DELETE FROM __procs WHERE name = ?', (name_of(st[-1]),)).rowcount:
				raise SqlError("Cannot drop the procedure '%s', because it does not exist or you do not have permission." % name_of(st[-1]), 3701)
		elif k in ('EXEC', 'EXECUTE'):
			args = [(p[0], self.scalar(p[2:], env)) if len(p) > 1 and p[1] == '=' else ('', self.scalar(p, env)) for p in commas(st[2:])]
			self.exec_proc(name_of(st[1]), args, {})
		elif k in ('BEGIN', 'COMMIT', 'ROLLBACK'):
			if k == 'BEGIN' and not self.sql.in_transaction: self.sql.execute('BEGIN')
			elif k != 'BEGIN' and self.sql.in_transaction: self.sql.execute(k)
		elif k == 'SELECT' and len(st) > 2 and st[1].startswith('@') and st[2] == '=' or k == 'SELECT' and u[1] == 'TOP' and '=' in st and st[st.index('=') - 1].startswith('@'):
			self.assign(st, env)
		elif k == 'SELECT' or k == 'WITH':
			self.select(st, env, dtok)
			return
		else:
			if 'SYSDATABASES' in u: self.sysdatabases()
			sql = join(translate(st))
			cur = self.sql.execute(sql, env)
			if cur.description:
				self.send_rows(cur, st, env, dtok)
				return
			self.done(0, cur.rowcount if k in ('INSERT', 'UPDATE', 'DELETE') else None, dtok, {'INSERT': 0xC3, 'UPDATE': 0xC5, 'DELETE': 0xC4}.get(k, 0))
			return
		self.done(0, None, dtok, 0)

	def assign(self, st, env):
		t = translate(st)
		i, names, exprs = 1, [], []
		while i < len(t) and not t[i].startswith('@'): i += 1
		head = t[:i]
		while i < len(t) and t[i].startswith('@') and t[i + 1] == '=':
			j, d = i + 2, 0
			while j < len(t) and not (d == 0 and (t[j] == ',' or up(t[j]) in ('FROM', 'WHERE', 'ORDER', 'GROUP', 'LIMIT'))):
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
		if any(up(t) in ('SYSDATABASES', 'MASTER.DBO.SYSDATABASES', 'SYS.DATABASES') for t in st):
			self.sysdatabases()
			st = ['sysdatabases' if up(t) in ('MASTER.DBO.SYSDATABASES', 'SYS.DATABASES') else t for t in st]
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
			if ti[0] == BIGVARBIN and ti[1] != 0xFFFF and any(v is not None and len(v) > ti[1] for v in col if isinstance(v, bytes)):
				ti = (BIGVARBIN, 0xFFFF)
			if ti[0] == INTN and ti[1] == 4 and any(isinstance(v, int) and not -2**31 <= v < 2**31 for v in col):
				ti = (INTN, 8)
			tis.append(ti)
		self.result(names, tis, rows, dtok, self.origin(st))

	def origin(self, st):
		"""For SELECT ... FROM one table: (table, {column: (name, pk, identity)}), else None."""
		u = [up(t) for t in st]
		if u.count('FROM') != 1 or 'JOIN' in u or 'UNION' in u: return None
		i = u.index('FROM') + 1
		if i + 1 < len(st) and st[i + 1] == '.': i += 2
		if i >= len(st) or st[i] == '(' or ',' in u[i:i + 3]: return None
		t = name_of(st[i]).split('.')[-1]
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
			skip.append(1 if notnull and ti[0] in (INTN, BITN, FLTN, DATETIMN) else 0)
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

	def create_proc(self, st, replace):
		i = 4 if st[3] == '.' else 2
		name = name_of(st[i]).split('.')[-1]
		i += 1
		if i < len(st) and st[i] == '(': i += 1
		params = []
		while up(st[i]) != 'AS':
			if st[i].startswith('@'):
				pn, j, default = st[i][1:].lower(), i + 1, None
				while up(st[j]) not in ('AS', '=', ',', 'OUTPUT', 'OUT') and not (st[j] == ')' and up(st[j + 1]) == 'AS'):
					if st[j] == '(': j = st.index(')', j)
					j += 1
				if st[j] == '=':
					k = j + 1
					while up(st[k]) not in ('AS', ',', 'OUTPUT', 'OUT') and not (st[k] == ')' and up(st[k + 1]) == 'AS'): k += 1
					default, j = join(st[j + 1:k]), k
				params.append((pn, default))
				i = j
			else:
				i += 1
		body = st[i + 1:]
		if body and up(body[0]) == 'BEGIN' and up(body[-1]) == 'END': body = body[1:-1]
		body = join(body)
		self.sql.execute('CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT, body TEXT)')
		if not replace and self.sql.execute('SELECT 1 FROM __procs WHERE name = ?', (name,)).fetchone():
			raise SqlError("There is already an object named '%s' in the database." % name, 2714)
		self.sql.execute('INSERT OR REPLACE INTO __procs VALUES (?, ?, ?)', (name, repr(params), body))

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
