#!/usr/bin/env python3
# Stand-in for Amazon's public product pages, on loopback only, for local runs and tests.
# GET /dp/<code>  answers an HTML page whose <title> holds the title of the product of that ASIN
# or ISBN-10 in catalogue.json, or 404 for a code it does not know.
# usage: server.py PORT [CATALOGUE]
import html, json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = urlparse(self.path).path.strip('/').split('/')
        products = {p['code']: p for p in self.server.catalogue}
        if len(parts) != 2 or parts[0] != 'dp' or parts[1] not in products:
            self.send_error(404)
            return
        title = html.escape(products[parts[1]]['title'])
        body = ('<!DOCTYPE html>\n<html><head><meta charset="utf-8"><title>%s</title></head>\n'
                '<body><h1>%s</h1></body></html>\n' % (title, title)).encode('utf-8')
        self.send_response(200)
        self.send_header('Content-Type', 'text/html; charset=utf-8')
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
