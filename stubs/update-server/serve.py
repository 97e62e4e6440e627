#!/usr/bin/env python3
"""Stand-in for the vendor's update server (stubs/, not part of the program).

Answers every GET on 127.0.0.1 with software_versions.xml beside it (or --file). The program
reaches it unchanged when started with HTTP_PROXY=http://127.0.0.1:PORT: a CONNECT for its https
request is answered here, in TLS with --cert and --key (made and trusted by stubs/run).
"""
import argparse
import os
import ssl
from http.server import BaseHTTPRequestHandler, HTTPServer

here = os.path.dirname(os.path.abspath(__file__))
parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
parser.add_argument('--port', type=int, default=8011)
parser.add_argument('--file', default=os.path.join(here, 'software_versions.xml'))
parser.add_argument('--cert', default=os.path.join(here, 'cert.pem'))
parser.add_argument('--key', default=os.path.join(here, 'key.pem'))
args = parser.parse_args()
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)


class Handler(BaseHTTPRequestHandler):
    def do_CONNECT(self):
        self.send_response(200)
        self.end_headers()
        self.request = context.wrap_socket(self.request, server_side=True)
        self.setup()
        self.handle_one_request()

    def do_GET(self):
        with open(args.file, 'rb') as versions:
            body = versions.read()
        self.send_response(200)
        self.send_header('Content-Type', 'text/xml')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(('127.0.0.1', args.port), Handler).serve_forever()
