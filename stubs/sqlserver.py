"""Stand-in for SQL Server: a small TDS 7.4 server, just what Mono's SqlClient needs for the site.
It knows one login and serves each database as the SQLite file <data>/<database>.db; every
answer is computed by SQLite. Only SQL batches, with the bits of T-SQL that the site sends
(TOP n, N'...', [db]..name, sysobjects), are understood: no TLS, no RPC, no stored procedures.
Usage: python3 sqlserver.py --data DIR --user NAME --password PASSWORD [--port 1433]"""
import argparse, os, re, socketserver, sqlite3, struct

def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')

def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body

def done(status=0, count=0, curcmd=0):
    return b'\xfd' + struct.pack('<HHQ', status, curcmd, count)

def error(number, cls, msg):
    body = struct.pack('<iBB', number, 1, cls) + struct.pack('<H', len(msg)) + msg.encode('utf-16-le')
    return token(0xAA, body + bvarchar('sqlserver.py') + bvarchar('') + struct.pack('<i', 1)) + done(0x0002)

def column(values):
    """TYPE_INFO, NULL and value encoder for a column, from the values SQLite gave."""
    kinds = {type(v) for v in values if v is not None}
    plp = lambda b: struct.pack('<QI', len(b), len(b)) + b + b'\0\0\0\0' if b else b'\0' * 12
    if kinds == {int}:
        n = 4 if all(-2**31 <= v < 2**31 for v in values if v is not None) else 8
        return bytes([0x26, n]), b'\0', lambda v: bytes([n]) + v.to_bytes(n, 'little', signed=True)
    if kinds and kinds <= {int, float}:
        return b'\x6d\x08', b'\0', lambda v: b'\x08' + struct.pack('<d', v)
    if kinds == {bytes}:
        return b'\xa5\xff\xff', b'\xff' * 8, plp
    return b'\xe7\xff\xff\x09\x04\xd0\x00\x34', b'\xff' * 8, lambda v: plp(str(v).encode('utf-16-le'))

def result(cursor):
    if cursor.description is None:
        return done(0x0010, max(cursor.rowcount, 0))
    rows = cursor.fetchall()
    meta = struct.pack('<BH', 0x81, len(cursor.description))
    columns = []
    for i, desc in enumerate(cursor.description):
        columns.append(column([row[i] for row in rows]))
        meta += struct.pack('<IH', 0, 0x0001) + columns[-1][0] + bvarchar(desc[0])
    out = [meta] + [b'\xd1' + b''.join(null if v is None else encode(v) for v, (_, null, encode) in zip(row, columns))
                    for row in rows]
    return b''.join(out) + done(0x0010, len(rows), 0xC1)

def translate(sql):
    """T-SQL to SQLite, outside string literals: TOP n, N'...', [db]..name."""
    parts = re.split(r"('(?:[^']|'')*')", sql)
    limit = ''
    for i in range(0, len(parts), 2):
        part = re.sub(r'(\[[^\]]*\]|\w+)\.\.', '', parts[i])
        top = re.search(r'\btop\s+(\d+)\s', part, re.I)
        if top:
            limit, part = ' limit ' + top.group(1), part[:top.start()] + part[top.end():]
        parts[i] = re.sub(r'(?<![\w\]])N$', '', part) if i + 1 < len(parts) else part
    return ''.join(parts) + limit

class Handler(socketserver.BaseRequestHandler):
    def read(self):
        kind, data = None, b''
        while True:
            head = self.recv(8)
            if len(head) < 8:
                return None, None
            kind, status, length = head[0], head[1], struct.unpack('>H', head[2:4])[0]
            data += self.recv(length - 8)
            if status & 0x01:
                return kind, data

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                break
            buf += chunk
        return buf

    def send(self, data):
        size = 4096 - 8
        for pid, i in enumerate(range(0, max(len(data), 1), size)):
            chunk = data[i:i + size]
            last = i + size >= len(data)
            self.request.sendall(struct.pack('>BBHHBB', 4, 1 if last else 0, len(chunk) + 8, 0, (pid + 1) % 256, 0) + chunk)

    def handle(self):
        db = None
        while True:
            kind, data = self.read()
            if kind is None:
                break
            if kind == 0x12:
                self.send(b'\x00\x00\x10\x00\x06\x01\x00\x16\x00\x01\x04\x00\x17\x00\x01\xff'
                          + b'\x0e\x00\x00\x00\x00\x00' + b'\x02' + b'\x00')
            elif kind == 0x10:
                field = lambda at: data[struct.unpack('<H', data[at:at + 2])[0]:][:2 * struct.unpack('<H', data[at + 2:at + 4])[0]]
                user = field(40).decode('utf-16-le')
                password = bytes(((b ^ 0xA5) << 4 & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode('utf-16-le')
                database = field(68).decode('utf-16-le')
                path = os.path.join(args.data, database + '.db')
                if (user, password) != (args.user, args.password) or not os.path.isfile(path):
                    self.send(error(18456, 14, "Login failed for user '%s'." % user))
                    break
                db = sqlite3.connect(path, isolation_level=None)
                db.execute("create temp view sysobjects as select name as Name, case type when 'table' then 'U' "
                           "else 'V' end as type from sqlite_master where name not like 'sqlite%'")
                ack = b'\x01\x74\x00\x00\x04' + bvarchar('sqlserver.py') + b'\x01\x00\x00\x00'
                self.send(token(0xE3, b'\x01' + bvarchar(database) + bvarchar('')) + token(0xAD, ack) + done())
            elif kind == 0x01 and db is not None:
                sql = data[struct.unpack('<I', data[:4])[0]:].decode('utf-16-le')
                try:
                    self.send(result(db.execute(translate(sql))))
                except sqlite3.Error as e:
                    self.send(error(50000, 16, str(e)))

if __name__ == '__main__':
    parser = argparse.ArgumentParser()
    for name in ('--data', '--user', '--password'):
        parser.add_argument(name, required=True)
    parser.add_argument('--port', type=int, default=1433)
    args = parser.parse_args()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer(('127.0.0.1', args.port), Handler).serve_forever()
