#!/usr/bin/env python3
"""Stand-in for the vendor's update server (stubs/, not part of the program).

Answers every GET on 127.0.0.1 with software_versions.xml beside it (or --file). The program
reaches it unchanged when started with HTTP_PROXY=http://127.0.0.1:PORT.
"""
import argparse
import os
from http.server import BaseHTTPRequestHandler, HTTPServer

parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument('--port', type=int, default=8011)
parser.add_argument('--file', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'software_versions.xml'))
args = parser.parse_args()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        with open(args.file, 'rb') as versions:
            body = versions.read()
        self.send_response(200)
        self.send_header('Content-Type', 'text/xml')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
