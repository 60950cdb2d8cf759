"""Device part of the network stand-in: each device of the devices file answers at the IPv6
link-local address its MAC gives (EUI-64), port 8443, and keeps its own state."""
import ipaddress
import json
import os
import secrets
import threading

DEVICES_FILE = os.environ.get('STUB_DEVICES_FILE') or os.path.join(
    os.path.dirname(os.path.dirname(os.path.abspath(__file__))), 'devices.txt')
FIELDS = ('mac', 'ipv4', 'model', 'serial', 'firmware', 'account', 'password', 'software')
_lock = threading.Lock()
_devices = {}


def eui64(mac):
    """The link-local address a MAC gives: fe80:: + MAC with fffe inserted and bit 0x02 flipped."""
    raw = bytearray.fromhex(mac.replace(':', '').replace('-', ''))
    raw[0] ^= 0x02
    return ipaddress.IPv6Address(b'\xfe\x80' + bytes(6) + bytes(raw[:3]) + b'\xff\xfe' + bytes(raw[3:]))


def devices():
    """The devices of the devices file by address, each with its state kept across requests."""
    with _lock:
        if not _devices:
            with open(DEVICES_FILE) as f:
                for line in f:
                    values = line.split()
                    if values and not values[0].startswith('#'):
                        state = dict(zip(FIELDS, values))
                        state['tokens'] = set()
                        _devices[eui64(state['mac'])] = state
        return _devices


def match(host, port):
    try:
        address = ipaddress.IPv6Address(host.split('%')[0])
    except ValueError:
        return None
    return address if port == 8443 and address in devices() else None


def reply(status, data):
    return status, 'application/json', json.dumps(data)


def error(status, message):
    return reply(status, {'error': {'message': message}})


def handle(request):
    device = devices()[request.key]
    with _lock:
        if request.path == '/api/v1/auth' and request.method == 'POST':
            login = json.loads(request.body or b'{}')
            if login.get('name') != device['account'] or login.get('password') != device['password']:
                return error(401, 'Unauthorized')
            token = secrets.token_hex(16)
            device['tokens'].add(token)
            return reply(200, {'data': {'token': token, 'user': {'name': device['account']}}})
        if request.headers.get('Authorization', '').replace('Bearer ', '', 1) not in device['tokens']:
            return error(401, 'Unauthorized')
        route = ROUTES.get((request.method, request.path))
        if route is None:
            route = next((r for (m, prefix), r in PREFIX_ROUTES.items()
                          if m == request.method and request.path.startswith(prefix)), None)
        if route is None:
            return error(404, 'Not found')
        return route(device, request)


def general(device, request):
    return reply(200, {'data': {'modelName': device['model'], 'serialNumber': device['serial'],
                                'firmwareVersion': device['firmware'], 'softwareVersion': device['software']}})


# (method, path) -> function(device, request) returning (status, content type, body)
ROUTES = {
    ('GET', '/api/v1/device/general'): general,
}
# (method, path prefix) -> the same, for paths that end in a name
PREFIX_ROUTES = {}
