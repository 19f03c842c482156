#!/usr/bin/env python3
# Stand-in for the ValueCommerce product database web service, on loopback only, for local runs
# and tests. GET /productdb/search?token=&keyword=&page=&category=&ec_code=&product_id=&format=RSS
# answers the RSS of the products in catalogue.json that match every condition given, ten a page.
# usage: server.py PORT [CATALOGUE]
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs
from xml.sax.saxutils import escape, quoteattr

PAGE_SIZE = 10

def matches(product, keyword, category, ec_code, product_id):
    text = (product['title'] + ' ' + product.get('description', '')).lower()
    return (all(w.lower() in text for w in keyword.split())
            and (not category or product.get('category') == category)
            and (not ec_code or product['ecCode'] == ec_code)
            and (not product_id or product['productCode'] == product_id))

def rss(status, products, page):
    pages = max(1, (len(products) + PAGE_SIZE - 1) // PAGE_SIZE)
    out = ['<?xml version="1.0" encoding="utf-8"?>',
           '<rss version="2.0" xmlns:vc="http://valuecommerce.com/pdb/rss/"><channel>',
           '<title>ValueCommerce</title><vc:status>%s</vc:status>' % escape(status),
           '<vc:resultcount>%d</vc:resultcount><vc:pagecount>%d</vc:pagecount>' % (len(products), pages)]
    for p in products[(page - 1) * PAGE_SIZE:page * PAGE_SIZE]:
        out.append('<item><title>%s</title><link>%s</link><description>%s</description>'
                   '<vc:ecCode>%s</vc:ecCode><vc:productCode>%s</vc:productCode><vc:markCode>%s</vc:markCode>'
                   '<vc:image url=%s /><vc:price>%s</vc:price><vc:merchantName>%s</vc:merchantName></item>'
                   % (escape(p['title']), escape(p['link']), escape(p.get('description', '')),
                      escape(p['ecCode']), escape(p['productCode']), escape(p.get('markCode', '')),
                      quoteattr(p.get('image', '')), escape(p.get('price', '')), escape(p.get('merchantName', ''))))
    out.append('</channel></rss>')
    return '\n'.join(out).encode('utf-8')

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        if url.path != '/productdb/search':
            self.send_error(404)
            return
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        page = int(q.get('page') or 1)
        if not q.get('token'):
            body = rss('token is required', [], page)
        else:
            found = [p for p in self.server.catalogue
                     if matches(p, q.get('keyword', ''), q.get('category'), q.get('ec_code'), q.get('product_id'))]
            body = rss('OK', found, page)
        self.send_response(200)
        self.send_header('Content-Type', 'application/rss+xml; charset=utf-8')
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
