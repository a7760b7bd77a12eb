#!/usr/bin/env python3
"""Stand-in for SQL Server, which no registry serves. It speaks the part of TDS that
System.Data.SqlClient uses here (../shared/tds-notes.md) on 127.0.0.1 and hands each SQL text to
sqlite3. Start: python3 stubs/tds_server.py PORT DATABASE SCHEMA
(SCHEMA's SQL creates DATABASE when the file is new)."""
import os
import socketserver
import sqlite3
import struct
import sys

COLLATION = bytes.fromhex('0904d00034')
COMMANDS = {'insert': 0xC3, 'delete': 0xC4, 'update': 0xC5}
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF


def b_varchar(text):
    return bytes([len(text)]) + text.encode('utf-16le')


def token(kind, body):
    return struct.pack('<BH', kind, len(body)) + body


def done(kind, status, command=0, count=0):
    return struct.pack('<BHHQ', kind, status, command, count)


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def error(exception):
    message = str(exception).encode('utf-16le')
    number = getattr(exception, 'sqlite_errorcode', 1)
    return token(0xAA, struct.pack('<iBBH', number, 1, 16, len(message) // 2) + message
                 + b_varchar('sqlite') + b_varchar('') + struct.pack('<i', 1))


def column(values):
    """TYPE_INFO and value encoder of a result column, typed from its values."""
    kind = next((type(value) for value in values if value is not None), str)
    if kind is int:
        n = 4 if all(value is None or -2**31 <= value < 2**31 for value in values) else 8
        return bytes([0x26, n]), lambda v: bytes([n]) + v.to_bytes(n, 'little', signed=True)
    if kind is float:
        return b'\x6d\x08', lambda v: b'\x08' + struct.pack('<d', v)
    return b'\xe7\x40\x1f' + COLLATION, lambda v: struct.pack('<H', len(v := str(v).encode('utf-16le'))) + v


def result_set(description, rows):
    columns = [column(values) for values in zip(*rows)] or [column([]) for _ in description]
    out = struct.pack('<BH', 0x81, len(columns))
    for (info, _), name in zip(columns, description):
        out += struct.pack('<IH', 0, 1) + info + b_varchar(name[0])
    for row in rows:
        out += b'\xd1' + b''.join((b'\xff\xff' if info[0] == 0xE7 else b'\0') if v is None else encode(v)
                                  for (info, encode), v in zip(columns, row))
    return out


def statements(sql):
    part = ''
    for piece in sql.split(';'):
        part += piece + ';'
        if sqlite3.complete_statement(part):
            if part.strip('; \t\r\n'):
                yield part
            part = ''


class Reader:
    def __init__(self, data):
        self.data, self.position = data, 0

    def take(self, n):
        self.position += n
        return self.data[self.position - n:self.position]

    def number(self, n):
        return int.from_bytes(self.take(n), 'little')

    def parameter(self):
        """One RPC parameter: its name and its int, bigint, nvarchar or NULL value."""
        name = self.take(2 * self.number(1)).decode('utf-16le')
        self.take(1)
        kind = self.number(1)
        if kind == 0x26:
            self.take(1)
            n = self.number(1)
            return name, int.from_bytes(self.take(n), 'little', signed=True) if n else None
        if kind != 0xE7:
            raise ValueError('parameter type %#x' % kind)
        longest = self.number(2)
        self.take(5)
        if longest != 0xFFFF:
            n = self.number(2)
            return name, None if n == 0xFFFF else self.take(n).decode('utf-16le')
        if self.number(8) == 2**64 - 1:
            return name, None
        chunks = b''
        while n := self.number(4):
            chunks += self.take(n)
        return name, chunks.decode('utf-16le')

    def calls(self):
        """Yields the statement and the named values of each sp_executesql call."""
        while self.position < len(self.data):
            n = self.number(2)
            self.take(2 if n == 0xFFFF else 2 * n)
            self.take(2)
            parameters = []
            while self.position < len(self.data) and self.data[self.position] != 0xFF:
                parameters.append(self.parameter())
            self.take(1)
            yield parameters[0][1], {name[1:]: value for name, value in parameters[2:]}


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        self.db = sqlite3.connect(DATABASE, isolation_level=None, timeout=10)
        try:
            while self.answer():
                pass
        finally:
            self.db.close()

    def answer(self):
        data, kind = b'', None
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return False
            kind, status, length = struct.unpack('>BBH', header[:4])
            data += self.rfile.read(length - 8)
            if status & 1:
                break
        if kind == 0x12:
            reply = b'\x01\x00\x06\x00\x01\xff\x02'
        elif kind == 0x10:
            reply = (token(0xAD, b'\x01\x74\x00\x00\x04' + b_varchar('sqlite') + b'\x10\x00\x00\x00')
                     + envchange(7, b'\x05' + COLLATION, b'\x00') + done(DONE, 0))
        elif kind == 0x06:
            reply = done(DONE, 0x20)
        else:
            reader = Reader(data)
            reader.take(reader.number(4) - 4)
            if kind == 0x01:
                reply = self.run(reader.data[reader.position:].decode('utf-16le'), {}, DONE)
            elif kind == 0x03:
                reply = b''.join(self.run(sql, values, DONEINPROC) + done(DONEPROC, 1)
                                 for sql, values in reader.calls())
            else:
                reply = self.transaction(reader.number(2))
            reply = reply[:-12] + bytes([reply[-12] & 0xFE]) + reply[-11:]
        for start in range(0, len(reply), 4088):
            chunk = reply[start:start + 4088]
            self.wfile.write(struct.pack('>BBHHBB', 4, start + 4088 >= len(reply), len(chunk) + 8, 0, 1, 0)
                             + chunk)
        return True

    def run(self, sql, values, kind):
        """Each statement's result set and row count; an sqlite error ends the batch."""
        out = b''
        for text in statements(sql):
            try:
                cursor = self.db.execute(text, values)
                rows = cursor.fetchall()
            except sqlite3.Error as exception:
                return out + error(exception) + done(kind, 0x03)
            if cursor.description:
                out += result_set(cursor.description, rows) + done(kind, 0x11, 0xC1, len(rows))
            else:
                out += done(kind, 0x11, COMMANDS.get(text.split()[0].lower(), 0xC1), max(cursor.rowcount, 0))
        return out

    def transaction(self, request):
        """Transaction manager BEGIN, COMMIT and ROLLBACK on this connection's sqlite transaction."""
        descriptor = b'\x08' + struct.pack('<Q', id(self))
        if request == 5:
            self.db.execute('BEGIN')
            return envchange(8, descriptor, b'\x00') + done(DONE, 0)
        if request in (7, 8):
            (self.db.commit if request == 7 else self.db.rollback)()
            return envchange(request + 2, b'\x00', descriptor) + done(DONE, 0)
        return error(sqlite3.Error('transaction manager request %d is not supported' % request)) + done(DONE, 2)


if __name__ == '__main__':
    PORT, DATABASE, SCHEMA = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    if not os.path.exists(DATABASE):
        with open(SCHEMA) as schema, sqlite3.connect(DATABASE) as db:
            db.executescript(schema.read())
    socketserver.ThreadingTCPServer.daemon_threads = True
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer(('127.0.0.1', PORT), Connection).serve_forever()
