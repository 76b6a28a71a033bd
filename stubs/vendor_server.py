#!/usr/bin/env python3
"""Stand-in for the MAC vendor lookup that MacAddressLookup calls (GET /<mac> over HTTPS).

Answers the vendor's name for the MAC's first three bytes from Debian's ieee-data OUI list
(/usr/share/ieee-data/oui.txt), 404 when the prefix is not listed. Any MAC notation is taken
(AABBCCDDEEFF, aa:bb:cc:..., AA-BB-CC-...).
Usage: vendor_server.py PORT CERT_FILE KEY_FILE [BIND_ADDRESS]
"""
import re
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

OUI_FILE = '/usr/share/ieee-data/oui.txt'


def load_vendors():
    vendors = {}
    with open(OUI_FILE, encoding='utf-8', errors='replace') as oui:
        for line in oui:
            match = re.match(r'\s*([0-9A-Fa-f]{2})-([0-9A-Fa-f]{2})-([0-9A-Fa-f]{2})\s+\(hex\)\s+(.*\S)', line)
            if match:
                vendors[''.join(match.group(1, 2, 3)).upper()] = match.group(4)
    return vendors


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        digits = re.sub('[^0-9A-Fa-f]', '', self.path.strip('/')).upper()
        vendor = self.server.vendors.get(digits[:6]) if len(digits) == 12 else None
        body = (vendor or 'Not Found').encode()
        self.send_response(200 if vendor else 404)
        self.send_header('Content-Type', 'text/plain; charset=utf-8')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == '__main__':
    port, cert_file, key_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = ThreadingHTTPServer((sys.argv[4] if len(sys.argv) > 4 else '0.0.0.0', port), Handler)
    server.vendors = load_vendors()
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert_file, key_file)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    server.serve_forever()
