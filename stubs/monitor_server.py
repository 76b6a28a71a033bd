#!/usr/bin/env python3
"""Stand-in for the Valmevo monitoring server, the peer of both CommunicationsClass copies.

GET /api/sites answers 200. POST /api/RemoteSiteStatus answers 401 unless X-API-Key is the key
given here; otherwise it appends the JSON body as one line to the posts file and answers 200.
Plain HTTP.  Usage: monitor_server.py PORT API_KEY POSTS_FILE [BIND_ADDRESS]
"""
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body=b''):
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.reply(200, b'[]') if self.path == '/api/sites' else self.reply(404)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if self.path != '/api/RemoteSiteStatus':
            return self.reply(404)
        if self.headers.get('X-API-Key') != self.server.api_key:
            return self.reply(401)
        with open(self.server.posts_file, 'ab') as posts:
            posts.write(body.replace(b'\n', b' ') + b'\n')
        self.reply(200)


if __name__ == '__main__':
    port, api_key, posts_file = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    server = ThreadingHTTPServer((sys.argv[4] if len(sys.argv) > 4 else '0.0.0.0', port), Handler)
    server.api_key, server.posts_file = api_key, posts_file
    server.serve_forever()
