#!/usr/bin/env python3
"""Stand-in for the program's server (the fleetxml pages, the track files and the version file),
and, with its `track` command, for the tracking devices that feed a network.

The program reaches it as its HTTP proxy (src/App.config), so it answers on the path alone, whatever the host.
State lives in stubs/data/: fleet.db (networks, guest requests and permits) and one K.db of tracks per network.
The subscription check (renewal.php) is never passed: it always answers "-".

    python3 stubs/fleetserver.py [--port 8070] [--version 1.0.0.0]
    python3 stubs/fleetserver.py track K UNIQUEID NAME LAT LON
"""
import argparse
import os
import sqlite3
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data')


def fleet():
    os.makedirs(DATA, exist_ok=True)
    db = sqlite3.connect(os.path.join(DATA, 'fleet.db'))
    db.execute('CREATE TABLE IF NOT EXISTS Network (NK TEXT PRIMARY KEY, MacKey TEXT)')
    db.execute('CREATE TABLE IF NOT EXISTS Request (Guest TEXT, Host TEXT, Permitted INTEGER, PRIMARY KEY (Guest, Host))')
    return db


def tracks(key):
    db = sqlite3.connect(os.path.join(DATA, key + '.db'))
    db.execute('CREATE TABLE IF NOT EXISTS Track (ID INTEGER PRIMARY KEY, UniqueID TEXT, Name TEXT, '
               'Latitude TEXT, Longitude TEXT, Seen INTEGER)')
    return db


def network_exists(db, key):
    return db.execute('SELECT 1 FROM Network WHERE NK = ?', (key,)).fetchone() is not None


def checknetwork(db, q):
    return 'exists' if network_exists(db, q['nk']) else 'available'


def cr(db, q):
    if network_exists(db, q['nk']):
        return 'fail'
    db.execute('INSERT INTO Network (NK, MacKey) VALUES (?, ?)', (q['nk'], q.get('makey', '')))
    tracks(q['nk']).close()
    return 'success'


def renewal(db, q):
    return '-'


def mapping(db, q):
    guest, host = q['nk'], q['ank']
    if q.get('result') == '2':
        db.execute('DELETE FROM Request WHERE Guest = ? AND Host = ? AND Permitted = 0', (guest, host))
        return 'success'
    row = db.execute('SELECT Permitted FROM Request WHERE Guest = ? AND Host = ?', (guest, host)).fetchone()
    if row and row[0]:
        return 'permitted'
    db.execute('INSERT OR IGNORE INTO Request (Guest, Host, Permitted) VALUES (?, ?, 0)', (guest, host))
    return 'success'


def checkrequest(db, q):
    def guests(permitted):
        return ''.join(r[0] for r in db.execute(
            'SELECT Guest FROM Request WHERE Host = ? AND Permitted = ? ORDER BY rowid', (q['nk'], permitted)))
    return '@' + guests(0) + '!' + guests(1)


def dopermitorcancel(db, q):
    if q.get('result') == '1':
        cursor = db.execute('UPDATE Request SET Permitted = 1 WHERE Host = ? AND Guest = ? AND Permitted = 0',
                            (q['nk'], q['guest']))
    else:
        cursor = db.execute('DELETE FROM Request WHERE Host = ? AND Guest = ? AND Permitted = 1',
                            (q['nk'], q['guest']))
    return 'success' if cursor.rowcount else 'fail'


PAGES = {'checknetwork.php': checknetwork, 'cr.php': cr, 'renewal.php': renewal, 'mapping.php': mapping,
         'checkrequest.php': checkrequest, 'dopermitorcancel.php': dopermitorcancel}


class Handler(BaseHTTPRequestHandler):
    fleet_version = '1.0.0.0'

    def do_GET(self):
        url = urlsplit(self.path)
        parts = url.path.strip('/').split('/')
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        body = None
        if url.path == '/versionfleetlocator.xml':
            body = ('<version>%s</version>' % self.fleet_version).encode()
        elif parts[0] == 'fleetxml' and len(parts) == 2 and parts[1] in PAGES:
            db = fleet()
            with db:
                body = PAGES[parts[1]](db, query).encode()
            db.close()
        elif parts[0] == 'fleetxml' and len(parts) == 3 and parts[1] == 'data' and os.path.basename(parts[2]) == parts[2]:
            path = os.path.join(DATA, parts[2])
            if parts[2].endswith('.db') and parts[2] != 'fleet.db' and os.path.isfile(path):
                with open(path, 'rb') as f:
                    body = f.read()
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def track(key, unique_id, name, latitude, longitude):
    seen = int((time.time() + 11644473600) * 10 ** 7)  # a Windows file time
    os.makedirs(DATA, exist_ok=True)
    db = tracks(key)
    with db:
        if not db.execute('UPDATE Track SET Name = ?, Latitude = ?, Longitude = ?, Seen = ? WHERE UniqueID = ?',
                          (name, latitude, longitude, seen, unique_id)).rowcount:
            db.execute('INSERT INTO Track (UniqueID, Name, Latitude, Longitude, Seen) VALUES (?, ?, ?, ?, ?)',
                       (unique_id, name, latitude, longitude, seen))
    db.close()


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=8070)
    parser.add_argument('--version', default='1.0.0.0')
    sub = parser.add_subparsers(dest='command')
    cmd = sub.add_parser('track')
    for arg in ('key', 'unique_id', 'name', 'latitude', 'longitude'):
        cmd.add_argument(arg)
    args = parser.parse_args()
    if args.command == 'track':
        track(args.key, args.unique_id, args.name, args.latitude, args.longitude)
        return
    Handler.fleet_version = args.version
    ThreadingHTTPServer(('localhost', args.port), Handler).serve_forever()


if __name__ == '__main__':
    main()
