"""Stand-in for SQL Server, for running and testing SqlHelper on a machine without one.

Speaks the part of TDS that System.Data.SqlClient uses for SqlHelper's calls, on 127.0.0.1:1433,
and hands the SQL to SQLite. Settings: MSSQL_SA_PASSWORD, the password of the login sa (required);
SQLSERVER_DATA, the folder that holds one SQLite file a database and the catalog sys.db (required).
"""
import os
import re
import socketserver
import sqlite3
import struct

PASSWORD = os.environ['MSSQL_SA_PASSWORD']
DATA = os.environ['SQLSERVER_DATA']
CATALOG = os.path.join(DATA, 'sys.db')
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
CREATE_DATABASE = re.compile(r'\s*CREATE\s+DATABASE\s+\[((?:[^\]]|\]\])*)\]\s*;?\s*$', re.I)
DESCRIPTOR = struct.pack('<Q', 1)


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        super().__init__(message)
        self.number, self.severity = number, severity


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16-le')


def done(status=0, curcmd=0, count=0, token=0xFD):
    return struct.pack('<BHHQ', token, status, curcmd, count)


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def error(e):
    """ERROR token for a SqlError, or for an SQLite error as a general failure of class 16."""
    text = str(e)
    number, severity = getattr(e, 'number', 50000), getattr(e, 'severity', 16)
    body = (struct.pack('<iBBH', number, 1, severity, len(text)) + text.encode('utf-16-le')
            + b_varchar('localhost') + b_varchar('') + struct.pack('<i', 1))
    return struct.pack('<BH', 0xAA, len(body)) + body


def catalog():
    os.makedirs(DATA, exist_ok=True)
    db = sqlite3.connect(CATALOG)
    db.execute('CREATE TABLE IF NOT EXISTS databases '
               '(database_id INTEGER PRIMARY KEY, name TEXT UNIQUE COLLATE NOCASE)')
    db.execute("INSERT OR IGNORE INTO databases VALUES (1, 'master')")
    db.commit()
    db.close()


def column(values):
    """TYPE_INFO for one result column, and the function that writes its values."""
    kinds = {type(v) for v in values if v is not None}
    if kinds <= {int}:
        return b'\x26\x08', lambda v: b'\x00' if v is None else b'\x08' + struct.pack('<q', v)
    if kinds <= {int, float}:
        return b'\x6D\x08', lambda v: b'\x00' if v is None else b'\x08' + struct.pack('<d', v)
    if kinds == {bytes}:
        return (b'\xA5' + struct.pack('<H', 8000),
                lambda v: b'\xFF\xFF' if v is None else struct.pack('<H', len(v)) + v)

    def nvarchar(v):
        if v is None:
            return b'\xFF\xFF'
        data = str(v).encode('utf-16-le')
        return struct.pack('<H', len(data)) + data
    return b'\xE7' + struct.pack('<H', 8000) + COLLATION, nvarchar


class Session(socketserver.BaseRequestHandler):
    def read(self):
        """One client message: its packet type and its payload."""
        payload, last = b'', False
        while not last:
            header = self.recv(8)
            kind, status, length = struct.unpack('>BBH', header[:4])
            payload += self.recv(length - 8)
            last = status & 1
        return kind, payload

    def recv(self, n):
        data = b''
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def send(self, payload):
        chunks = [payload[i:i + 4088] for i in range(0, len(payload), 4088)] or [b'']
        for i, chunk in enumerate(chunks):
            last = 1 if i == len(chunks) - 1 else 0
            self.request.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, i + 1, 0) + chunk)

    def handle(self):
        try:
            self.read()
            options = [(0, struct.pack('>IH', 0x0F000000, 0)), (1, b'\x02'), (3, b'\0' * 4), (4, b'\0')]
            table, data, offset = b'', b'', 5 * len(options) + 1
            for token, value in options:
                table += struct.pack('>BHH', token, offset + len(data), len(value))
                data += value
            self.send(table + b'\xFF' + data)
            if not self.login(self.read()[1]):
                return
            while True:
                kind, payload = self.read()
                body = payload[struct.unpack('<I', payload[:4])[0]:]
                if kind == 0x01:
                    self.send(self.run(body.decode('utf-16-le'), {}))
                elif kind == 0x03:
                    self.send(self.rpc(body))
                elif kind == 0x0E:
                    self.send(self.transaction(struct.unpack('<H', body[:2])[0]))
        except EOFError:
            pass

    def login(self, payload):
        def field(at):
            offset, length = struct.unpack('<HH', payload[at:at + 4])
            return payload[offset:offset + 2 * length]
        user = field(40).decode('utf-16-le')
        password = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44))
        database = field(68).decode('utf-16-le') or 'master'
        try:
            if user != 'sa' or password.decode('utf-16-le') != PASSWORD:
                raise SqlError(18456, "Login failed for user '%s'." % user, 14)
            databases = sqlite3.connect(CATALOG)
            row = databases.execute('SELECT database_id, name FROM databases WHERE name = ?',
                                    (database,)).fetchone()
            databases.close()
            if row is None:
                raise SqlError(4060, 'Cannot open database "%s" requested by the login. '
                                     'The login failed.' % database, 11)
            self.db = sqlite3.connect(os.path.join(DATA, '%d.db' % row[0]), isolation_level=None)
            self.db.execute('ATTACH DATABASE ? AS sys', (CATALOG,))
            self.db.execute("CREATE TEMP VIEW sysobjects AS SELECT name COLLATE NOCASE AS name, "
                            "CASE type WHEN 'view' THEN 'V' ELSE 'U' END COLLATE NOCASE AS xtype "
                            "FROM main.sqlite_master WHERE type IN ('table', 'view') "
                            "AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\'")
        except SqlError as e:
            self.send(error(e) + done(0x02))
            return False
        ack = b'\x01\x74\x00\x00\x04' + b_varchar('sqlserver.py') + b'\x01\x00\x00\x00'
        self.send(envchange(1, b_varchar(row[1]), b_varchar('master'))
                  + envchange(7, b'\x05' + COLLATION, b'\x00')
                  + struct.pack('<BH', 0xAD, len(ack)) + ack + done())
        return True

    def rpc(self, body):
        """sp_executesql: @stmt, @params, then the values, all NVARCHAR."""
        at, values = 6, []
        while at < len(body):
            length = body[at]
            name = body[at + 1:at + 1 + 2 * length].decode('utf-16-le')
            at += 1 + 2 * length + 1
            if body[at] != 0xE7:
                return error(SqlError(8016, 'Only NVARCHAR parameters are served.')) + done(0x02, token=0xFE)
            size = struct.unpack('<H', body[at + 8:at + 10])[0]
            at += 10
            value = None if size == 0xFFFF else body[at:at + size].decode('utf-16-le')
            at += 0 if size == 0xFFFF else size
            values.append((name, value))
        params = {name.lstrip('@'): value for name, value in values[2:]}
        return self.run(values[0][1], params, 0xFF) + b'\x79\0\0\0\0' + done(token=0xFE)

    def run(self, sql, params, token=0xFD):
        try:
            create = CREATE_DATABASE.match(sql)
            if create:
                name = create.group(1).replace(']]', ']')
                try:
                    self.db.execute('INSERT INTO sys.databases (name) VALUES (?)', (name,))
                except sqlite3.IntegrityError:
                    raise SqlError(1801, "Database '%s' already exists. "
                                         "Choose a different database name." % name)
                return done(token=token)
            cursor = self.db.execute(sql, params)
        except (sqlite3.Error, SqlError) as e:
            return error(e) + done(0x02, token=token)
        if cursor.description is None:
            return done(0x10, 0xC3, cursor.rowcount, token) if cursor.rowcount >= 0 else done(token=token)
        rows = cursor.fetchall()
        columns = [column([row[i] for row in rows]) for i in range(len(cursor.description))]
        reply = struct.pack('<BH', 0x81, len(columns))
        for (info, _), description in zip(columns, cursor.description):
            reply += struct.pack('<IH', 0, 1) + info + b_varchar(description[0])
        for row in rows:
            reply += b'\xD1' + b''.join(write(value) for (_, write), value in zip(columns, row))
        return reply + done(0x10, 0xC1, len(rows), token)

    def transaction(self, request):
        """Transaction manager requests: 5 begin, 7 commit, 8 rollback."""
        if request == 5:
            self.db.execute('BEGIN')
            return envchange(8, b'\x08' + DESCRIPTOR, b'\x00') + done()
        self.db.execute('COMMIT' if request == 7 else 'ROLLBACK')
        return envchange(9 if request == 7 else 10, b'\x00', b'\x08' + DESCRIPTOR) + done()


if __name__ == '__main__':
    catalog()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Session).serve_forever()
