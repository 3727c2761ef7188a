#!/usr/bin/env python3
# Stand-in for the game's web portal and patch server, which can't be had here.
# Serves on 127.0.0.1 what the launcher asks for: api/status.php, api/news.php, the pages,
# patch/manifest.txt computed from a game folder, patch/manifest.sig and patch/files/<sha1>.sha1
# with Range support. It signs with --key (a PEM private key) or a throwaway key made at start,
# which the launcher's PATCH_PUBLIC_KEY does not accept.
import argparse, base64, hashlib, os, re, subprocess, tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
ap = argparse.ArgumentParser()
ap.add_argument('--port', type=int, required=True)
ap.add_argument('--game', required=True, help='folder whose files the manifest lists')
ap.add_argument('--key', help='PEM private key to sign the manifest with')
ap.add_argument('--status', default=os.path.join(HERE, 'data', 'status.txt'),
                help='file holding the status reply, "1<TAB>online" or "0"; read on every request')
ap.add_argument('--news', default=os.path.join(HERE, 'data', 'news.txt'))
args = ap.parse_args()

def sha1(path):
    h = hashlib.sha1()
    with open(path, 'rb') as f:
        for b in iter(lambda: f.read(1 << 20), b''):
            h.update(b)
    return h.hexdigest()

# Files listed in the game folder's .once file (one path per line) get the flag "o".
game = os.path.abspath(args.game)
once_file = os.path.join(game, '.once')
once = set(open(once_file, encoding='utf-8').read().split()) if os.path.exists(once_file) else set()
files, lines = {}, []
for root, _, names in os.walk(game):
    for n in sorted(names):
        full = os.path.join(root, n)
        rel = os.path.relpath(full, game).replace(os.sep, '/')
        if rel == '.once':
            continue
        h = sha1(full)
        files[h] = full
        lines.append('%s\t%d\t%s\t%s' % (h, os.path.getsize(full), 'o' if rel in once else '-', rel))
manifest = ('\n'.join(lines) + '\n').encode('utf-8')

key = args.key
if not key:
    key = os.path.join(tempfile.mkdtemp(), 'throwaway.pem')
    subprocess.run(['openssl', 'genrsa', '-out', key, '2048'], check=True, stderr=subprocess.DEVNULL)
signature = base64.b64encode(subprocess.run(['openssl', 'dgst', '-sha256', '-sign', key],
                                            input=manifest, capture_output=True, check=True).stdout)

PAGE = '<!doctype html><meta charset="utf-8"><title>CALTATIA</title><h1 dir="rtl">%s</h1>'

class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, ctype='text/plain; charset=utf-8', extra=()):
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(body)))
        for k, v in extra:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split('?')[0]
        if path == '/api/status.php':
            return self.send(200, open(args.status, 'rb').read())
        if path == '/api/news.php':
            return self.send(200, open(args.news, 'rb').read())
        if path in ('/', '/register.php', '/news.php'):
            return self.send(200, (PAGE % self.path).encode('utf-8'), 'text/html; charset=utf-8')
        if path == '/patch/manifest.txt':
            return self.send(200, manifest)
        if path == '/patch/manifest.sig':
            return self.send(200, signature)
        m = re.fullmatch(r'/patch/files/([0-9a-f]{40})\.sha1', path)
        if not m or m.group(1) not in files:
            return self.send(404, b'not found')
        data = open(files[m.group(1)], 'rb').read()
        r = re.fullmatch(r'bytes=(\d+)-(\d*)', self.headers.get('Range', ''))
        if not r:
            return self.send(200, data, 'application/octet-stream')
        a = int(r.group(1))
        b = min(int(r.group(2)) if r.group(2) else len(data) - 1, len(data) - 1)
        if a > b:
            return self.send(416, b'', extra=[('Content-Range', 'bytes */%d' % len(data))])
        self.send(206, data[a:b + 1], 'application/octet-stream',
                  [('Content-Range', 'bytes %d-%d/%d' % (a, b, len(data)))])

    def log_message(self, *a):
        pass

ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
