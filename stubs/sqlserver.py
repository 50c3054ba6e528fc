#!/usr/bin/env python3
"""Stands in for Microsoft SQL Server for this installer: a small TDS 7.4 server over SQLite, one
file per database in the data folder, with a SQL Server Browser answer on UDP. It takes one SQL
login (no Windows authentication, no encryption) and runs until killed.

    python3 stubs/sqlserver.py --data DIR --login sa --password secret [--address 127.0.0.1]
                               [--port 1433] [--browser-port 1434 (0: off)]
"""
import argparse, os, re, socketserver, sqlite3, struct, threading, urllib.parse

COLLATION = bytes.fromhex('0904d00034')  # LCID 0x0409, Latin1_General_CI_AS, sort id 52
PACKET = 4096
CREATE_DATABASE = re.compile(r'\s*CREATE\s+DATABASE\s+\[((?:[^\]]|\]\])+)\]\s*$', re.I)
IDENTITY = re.compile(r'\bint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY', re.I)


class SqlError(Exception):
	def __init__(self, number, message):
		Exception.__init__(self, message)
		self.number = number


def b_varchar(text):
	return bytes([len(text)]) + text.encode('utf-16-le')


def us_varchar(text):
	return struct.pack('<H', len(text)) + text.encode('utf-16-le')


def token(kind, body):
	return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, count=None):
	if count is not None:
		status |= 0x10  # DONE_COUNT
	return b'\xfd' + struct.pack('<HHQ', status, 0, count or 0)


def error(number, message):
	body = struct.pack('<iBB', number, 1, 16) + us_varchar(message) + b_varchar(ARGS.address) + b_varchar('') + struct.pack('<i', 1)
	return token(0xAA, body) + done(0x02)


def results(names, rows):
	"""COLMETADATA and ROW tokens: a column of integers only as INTN, anything else as NVARCHAR."""
	kinds = []
	for i in range(len(names)):
		values = [row[i] for row in rows if row[i] is not None]
		if values and all(isinstance(v, int) for v in values):
			kinds.append(4 if all(-2**31 <= v < 2**31 for v in values) else 8)
		else:
			kinds.append(0)
	out = b'\x81' + struct.pack('<H', len(names))
	for name, kind in zip(names, kinds):
		out += struct.pack('<IH', 0, 0x01)  # user type, flags: nullable
		out += bytes([0x26, kind]) if kind else b'\xe7' + struct.pack('<H', 8000) + COLLATION
		out += b_varchar(name)
	for row in rows:
		out += b'\xd1'
		for value, kind in zip(row, kinds):
			if kind:
				out += b'\x00' if value is None else bytes([kind]) + value.to_bytes(kind, 'little', signed=True)
			elif value is None:
				out += b'\xff\xff'
			else:
				text = str(value).encode('utf-16-le')
				out += struct.pack('<H', len(text)) + text
	return out + done(count=len(rows))


def database_file(name):
	return os.path.join(ARGS.data, urllib.parse.quote(name, safe='') + '.sqlite')


def databases():
	return sorted(urllib.parse.unquote(f[:-7]) for f in os.listdir(ARGS.data) if f.endswith('.sqlite'))


class Session(socketserver.BaseRequestHandler):
	def handle(self):
		self.db = None
		self.packet_id = 0
		try:
			while True:
				kind, data = self.read()
				if kind == 0x12:  # PRELOGIN: VERSION, ENCRYPTION not supported
					self.send(b'\x00\x00\x0b\x00\x06\x01\x00\x11\x00\x01\xff' + bytes([8, 0, 0, 194, 0, 0]) + b'\x02')
				elif kind == 0x10:
					if not self.login(data):
						return
				elif kind in (0x01, 0x03):
					try:
						self.send(self.rpc(data) if kind == 0x03 else self.execute(self.text(data), {}))
					except SqlError as e:
						self.send(error(e.number, str(e)))
					except sqlite3.Error as e:
						missing = re.match(r'no such table: (?:\w+\.)?(\S+)', str(e))
						if missing:
							self.send(error(208, "Invalid object name '%s'." % missing.group(1)))
						else:
							self.send(error(50000, str(e)))
				elif kind == 0x06:  # attention
					self.send(done(0x20))
		except (EOFError, ConnectionError):
			pass
		finally:
			if self.db:
				self.db.close()

	def recv(self, n):
		data = b''
		while len(data) < n:
			chunk = self.request.recv(n - len(data))
			if not chunk:
				raise EOFError
			data += chunk
		return data

	def read(self):
		"""One message: its packets' data up to the one with the end-of-message bit."""
		data = b''
		while True:
			kind, status, length = struct.unpack('>BBH', self.recv(8)[:4])
			data += self.recv(length - 8)
			if status & 0x01:
				return kind, data

	def send(self, payload):
		step = PACKET - 8
		for start in range(0, max(len(payload), 1), step):
			part = payload[start:start + step]
			last = 1 if start + step >= len(payload) else 0
			self.packet_id = (self.packet_id + 1) % 256
			self.request.sendall(struct.pack('>BBHHBB', 0x04, last, len(part) + 8, 0, self.packet_id, 0) + part)

	def login(self, data):
		def field(offset):
			start, length = struct.unpack_from('<HH', data, offset)
			return data[start:start + 2 * length]
		user = field(40).decode('utf-16-le')
		password = bytes(((b ^ 0xA5) << 4 & 0xF0) | (b ^ 0xA5) >> 4 for b in field(44)).decode('utf-16-le')
		database = field(68).decode('utf-16-le') or 'master'
		if user != ARGS.login or password != ARGS.password:
			self.send(error(18456, "Login failed for user '%s'." % user))
			return False
		if not os.path.exists(database_file(database)):
			self.send(error(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database))
			return False
		self.db = sqlite3.connect(database_file(database), isolation_level=None, check_same_thread=False)
		self.db.execute("ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA")
		self.db.execute('CREATE TABLE INFORMATION_SCHEMA.SCHEMATA (CATALOG_NAME)')
		ack = b'\x01' + bytes.fromhex('74000004') + b_varchar('SQL Server') + bytes([8, 0, 0, 194])
		self.send(token(0xE3, b'\x01' + b_varchar(database) + b_varchar('master'))
			+ token(0xE3, b'\x07\x05' + COLLATION + b'\x00') + token(0xAD, ack) + done())
		return True

	def text(self, data):
		"""SQL batch: ALL_HEADERS, then the statement in UTF-16LE."""
		return data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le')

	def rpc(self, data):
		"""sp_executesql: the statement, the parameter list, then the named values."""
		pos = struct.unpack_from('<I', data)[0]
		if data[pos:pos + 2] != b'\xff\xff' or struct.unpack_from('<H', data, pos + 2)[0] != 10:
			raise SqlError(2812, 'Only sp_executesql is supported.')
		pos += 6  # proc id switch, proc id, option flags
		params = []
		while pos < len(data):
			length = data[pos]
			name = data[pos + 1:pos + 1 + 2 * length].decode('utf-16-le')
			pos += 2 + 2 * length  # name, status flags
			kind = data[pos]
			if kind == 0xE7:  # NVARCHAR: max length, collation, length, text
				length = struct.unpack_from('<H', data, pos + 8)[0]
				pos += 10
				value = None if length == 0xFFFF else data[pos:pos + length].decode('utf-16-le')
				pos += 0 if length == 0xFFFF else length
			elif kind == 0x26:  # INTN: max length, length, value
				length = data[pos + 2]
				pos += 3
				value = int.from_bytes(data[pos:pos + length], 'little', signed=True) if length else None
				pos += length
			else:
				raise SqlError(50000, 'Parameter type 0x%02X is not supported.' % kind)
			params.append((name, value))
		return self.execute(params[0][1], dict((name.lstrip('@'), value) for name, value in params[2:]))

	def execute(self, sql, values):
		if not sql.strip():
			return done()
		if sql.strip().lower() == 'sp_databases':
			rows = [(name, os.path.getsize(database_file(name)) // 1024, None) for name in databases()]
			return results(['DATABASE_NAME', 'DATABASE_SIZE', 'REMARKS'], rows)
		create = CREATE_DATABASE.match(sql)
		if create:
			name = create.group(1).replace(']]', ']')
			if os.path.exists(database_file(name)):
				raise SqlError(1801, "Database '%s' already exists. Choose a different database name." % name)
			sqlite3.connect(database_file(name)).close()
			return done()
		if 'INFORMATION_SCHEMA' in sql.upper():
			self.db.execute('DELETE FROM INFORMATION_SCHEMA.SCHEMATA')
			self.db.executemany('INSERT INTO INFORMATION_SCHEMA.SCHEMATA VALUES (?)', [(n,) for n in databases()])
		cursor = self.db.execute(IDENTITY.sub('INTEGER PRIMARY KEY AUTOINCREMENT', sql), values)
		if cursor.description:
			return results([d[0] for d in cursor.description], cursor.fetchall())
		return done(count=cursor.rowcount) if cursor.rowcount >= 0 else done()


class Browser(socketserver.BaseRequestHandler):
	"""SQL Server Resolution Protocol: CLNT_UCAST_EX (0x03) or CLNT_BCAST_EX (0x02) gets SVR_RESP."""
	def handle(self):
		data, sock = self.request
		if data[:1] in (b'\x02', b'\x03'):
			text = ('ServerName;%s;InstanceName;MSSQLSERVER;IsClustered;No;Version;8.00.194;tcp;%d;;' % (ARGS.address, ARGS.port)).encode('ascii')
			sock.sendto(b'\x05' + struct.pack('<H', len(text)) + text, self.client_address)


if __name__ == '__main__':
	parser = argparse.ArgumentParser(description='SQL Server stand-in for the installer')
	parser.add_argument('--address', default='127.0.0.1')
	parser.add_argument('--port', type=int, default=1433)
	parser.add_argument('--browser-port', type=int, default=1434)
	parser.add_argument('--data', required=True, help='folder of the databases, one SQLite file each')
	parser.add_argument('--login', required=True)
	parser.add_argument('--password', required=True)
	ARGS = parser.parse_args()
	os.makedirs(ARGS.data, exist_ok=True)
	sqlite3.connect(database_file('master')).close()
	socketserver.ThreadingTCPServer.allow_reuse_address = True
	socketserver.ThreadingTCPServer.daemon_threads = True
	server = socketserver.ThreadingTCPServer((ARGS.address, ARGS.port), Session)
	if ARGS.browser_port:
		browser = socketserver.UDPServer((ARGS.address, ARGS.browser_port), Browser)
		threading.Thread(target=browser.serve_forever, daemon=True).start()
	server.serve_forever()
