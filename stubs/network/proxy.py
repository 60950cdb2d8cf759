#!/usr/bin/env python3
"""Network stand-in: an HTTP proxy on 127.0.0.1 that answers every CONNECT itself, over TLS,
as the service at that host (devices at their IPv6 link-local addresses, the cloud services at
their hosts). Its certificates come from a CA it makes with openssl at start; the program runs
with HTTPS_PROXY at this proxy and SSL_CERT_FILE at that CA.

Usage: proxy.py STATE_DIR  (writes STATE_DIR/ca.pem, then STATE_DIR/port once it listens)
Each service is a module beside this file with match(host, port) and handle(request).
"""
import http.server
import os
import socketserver
import ssl
import subprocess
import sys
import threading
import urllib.parse

sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
import device  # noqa: E402
import dlm  # noqa: E402
import iothub  # noqa: E402
import update  # noqa: E402

SERVICES = [device, dlm, iothub, update]
STATE = None
_cert_lock = threading.Lock()
_contexts = {}


def openssl(*args):
    subprocess.run(['openssl', *args], check=True, capture_output=True)


def make_ca():
    key, pem = os.path.join(STATE, 'ca.key'), os.path.join(STATE, 'ca.pem')
    if not os.path.exists(pem):
        openssl('req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', key, '-out', pem,
                '-days', '3650', '-subj', '/CN=Network stand-in CA')
    leaf = os.path.join(STATE, 'leaf.key')
    if not os.path.exists(leaf):
        openssl('genrsa', '-out', leaf, '2048')


def context_for(host):
    """A TLS server context whose certificate names host, signed by the stand-in CA."""
    with _cert_lock:
        if host in _contexts:
            return _contexts[host]
        name = host.replace(':', '_')
        csr, pem, ext = (os.path.join(STATE, name + s) for s in ('.csr', '.pem', '.ext'))
        san = 'IP:' + host if ':' in host or host.replace('.', '').isdigit() else 'DNS:' + host
        with open(ext, 'w') as f:
            f.write('subjectAltName=%s\n' % san)
        openssl('req', '-new', '-key', os.path.join(STATE, 'leaf.key'), '-subj', '/CN=' + host[:60], '-out', csr)
        openssl('x509', '-req', '-in', csr, '-CA', os.path.join(STATE, 'ca.pem'),
                '-CAkey', os.path.join(STATE, 'ca.key'), '-CAcreateserial', '-days', '365',
                '-sha256', '-extfile', ext, '-out', pem)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.load_cert_chain(pem, os.path.join(STATE, 'leaf.key'))
        _contexts[host] = ctx
        return ctx


class Request:
    def __init__(self, host, port, service_key, method, target, headers, body):
        url = urllib.parse.urlsplit(target)
        self.host, self.port, self.key = host, port, service_key
        self.method, self.path = method, url.path
        self.query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        self.headers, self.body = headers, body


class ServiceHandler(http.server.BaseHTTPRequestHandler):
    """Serves the HTTP requests inside one CONNECT tunnel."""
    protocol_version = 'HTTP/1.1'

    def __init__(self, sock, address, server, host, port, service, key):
        self.host, self.port, self.service, self.key = host, port, service, key
        super().__init__(sock, address, server)

    def log_message(self, fmt, *args):
        sys.stderr.write('[%s] %s\n' % (self.host, fmt % args))

    def _serve(self):
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length) if length else b''
        request = Request(self.host, self.port, self.key, self.command, self.path, self.headers, body)
        try:
            status, content_type, payload = self.service.handle(request)
        except Exception as error:  # a fault of the stand-in shows as a 500 with its text
            status, content_type, payload = 500, 'text/plain', repr(error)
        if isinstance(payload, str):
            payload = payload.encode()
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = _serve


class ProxyHandler(socketserver.StreamRequestHandler):
    def handle(self):
        line = self.rfile.readline(65537).decode('latin-1').strip()
        while self.rfile.readline(65537) not in (b'\r\n', b'\n', b''):
            pass
        parts = line.split()
        if len(parts) < 2 or parts[0] != 'CONNECT':
            self.wfile.write(b'HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n')
            return
        host, _, port = parts[1].rpartition(':')
        host, port = host.strip('[]'), int(port)
        for service in SERVICES:
            key = service.match(host, port)
            if key is not None:
                break
        else:
            self.wfile.write(b'HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n')
            return
        self.wfile.write(b'HTTP/1.1 200 Connection Established\r\n\r\n')
        self.wfile.flush()
        try:
            tls = context_for(host).wrap_socket(self.connection, server_side=True)
            ServiceHandler(tls, self.client_address, self.server, host, port, service, key)
        except (ssl.SSLError, ConnectionError, OSError) as error:
            sys.stderr.write('[%s] tunnel closed: %r\n' % (host, error))


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global STATE
    STATE = os.path.abspath(sys.argv[1])
    os.makedirs(STATE, exist_ok=True)
    make_ca()
    server = Server(('127.0.0.1', 0), ProxyHandler)
    with open(os.path.join(STATE, 'port.tmp'), 'w') as f:
        f.write(str(server.server_address[1]))
    os.replace(os.path.join(STATE, 'port.tmp'), os.path.join(STATE, 'port'))
    server.serve_forever()


if __name__ == '__main__':
    main()
