#!/usr/bin/env python3
# Stand-in for the openBD bibliographic web API, on loopback only, for local runs and tests.
# GET /get?isbn=a,b,...  answers a JSON array, one entry per ISBN asked, in order: the book's
# record ({"summary": {...}}) from catalogue.json, or null for a book it does not know.
# usage: server.py PORT [CATALOGUE]
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

def isbn13(code):
    code = code.replace('-', '').strip()
    if len(code) == 10:
        body = '978' + code[:9]
        check = (10 - sum(int(c) * (1 if i % 2 == 0 else 3) for i, c in enumerate(body)) % 10) % 10
        return body + str(check)
    return code

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path.rstrip('/').split('/')[-1] != 'get':
            self.send_error(404)
            return
        keys = [k for k in parse_qs(url.query).get('isbn', [''])[0].split(',') if k]
        books = {isbn13(b['isbn']): b for b in self.server.catalogue}
        answer = [{'summary': books[isbn13(k)]} if isbn13(k) in books else None for k in keys]
        body = json.dumps(answer, ensure_ascii=False).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'application/json; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass

if __name__ == '__main__':
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), 'catalogue.json')
    server = ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1])), Handler)
    with open(path, encoding='utf-8') as f:
        server.catalogue = json.load(f)
    server.serve_forever()
