"""Device part of the network stand-in: each device of the devices file answers at the IPv6
link-local address its MAC gives (EUI-64), port 8443, and keeps its own state: sessions, the
provisioning schedule, the SSH service, the LEDs, its configuration and uploaded configuration
files. Applying a configuration restarts the device for a few seconds, during which it refuses
connections."""
import io
import ipaddress
import json
import os
import re
import secrets
import tarfile
import threading
import time
import urllib.parse

DEVICES_FILE = os.environ.get('STUB_DEVICES_FILE') or os.path.join(
    os.path.dirname(os.path.dirname(os.path.abspath(__file__))), 'devices.txt')
FIELDS = ('mac', 'ipv4', 'model', 'serial', 'firmware', 'account', 'password', 'software')
_lock = threading.Lock()
_devices = {}
RESTART_SECONDS = 2.5
# The device's LEDs, by the names of its LED API; modes a LED can be set to.
LEDS = ('SIGNAL1-1', 'SIGNAL1-2', 'SIGNAL1-3', 'SIGNAL2-1', 'SIGNAL2-2', 'SIGNAL2-3', 'PROGRAMMABLE1-2')
LED_MODES = ('on', 'off', 'blink')
# An exported configuration is a tar.gz holding this JSON file: model, tpeversion, settings.
CONFIGURATION_MEMBER = 'configuration.json'
CONFIGURATION_PATH = '/api/v1/system/configuration'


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
                        state['provisioning'] = {'schedule': {'enable': True}}
                        state['ssh'] = False
                        state['leds'] = {name: {'mode': 'off', 'timer': 0, 'timeoutMode': 'off'} for name in LEDS}
                        state['settings'] = {'hostname': state['serial']}
                        state['uploads'] = {}
                        state['restart_until'] = 0
                        _devices[eui64(state['mac'])] = state
        return _devices


def match(host, port):
    try:
        address = ipaddress.IPv6Address(host.split('%')[0])
    except ValueError:
        return None
    device = devices().get(address) if port == 8443 else None
    # A restarting device refuses connections: the proxy then answers 502 to the CONNECT.
    return address if device is not None and not restarting(device) else None


def restarting(device):
    return time.monotonic() < device['restart_until']


def reply(status, data):
    return status, 'application/json', json.dumps(data)


def error(status, message):
    return reply(status, {'error': {'message': message}})


def handle(request):
    device = devices()[request.key]
    with _lock:
        if restarting(device):
            return error(503, 'Restarting')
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


def json_body(request):
    try:
        return json.loads(request.body or b'null')
    except ValueError:
        return None


def general(device, request):
    return reply(200, {'data': {'modelName': device['model'], 'serialNumber': device['serial'],
                                'firmwareVersion': device['firmware'], 'softwareVersion': device['software']}})


def provisioning(device, request):
    return reply(200, {'data': device['provisioning']})


def set_provisioning(device, request):
    body = json_body(request)
    schedule = body.get('schedule') if isinstance(body, dict) else None
    enable = schedule.get('enable') if isinstance(schedule, dict) else None
    if not isinstance(enable, bool):
        return error(400, 'schedule.enable must be true or false')
    device['provisioning']['schedule']['enable'] = enable
    return reply(200, {'data': device['provisioning']})


def ssh_server(enable):
    def route(device, request):
        device['ssh'] = enable
        return reply(200, {'data': {'enable': enable, 'port': 22}})
    return route


def leds(device, request):
    return reply(200, {'data': device['leds']})


def set_leds(device, request):
    body = json_body(request)
    if not isinstance(body, dict) or not body:
        return error(400, 'LED settings expected')
    for name, led in body.items():
        if name not in device['leds'] or not isinstance(led, dict) or led.get('mode') not in LED_MODES:
            return error(400, 'Unknown LED or mode: %s' % name)
    for name, led in body.items():
        device['leds'][name] = {'mode': led['mode'], 'timer': led.get('timer', 0),
                                'timeoutMode': led.get('timeoutMode', led['mode'])}
    return reply(200, {'data': device['leds']})


def form(request):
    """The fields of a multipart/form-data body: name -> (file name or None, bytes); None if the
    body is not multipart."""
    boundary = re.search(r'boundary="?([^";]+)"?', request.headers.get('Content-Type', ''))
    if boundary is None:
        return None
    fields = {}
    for part in request.body.split(b'--' + boundary.group(1).encode())[1:-1]:
        head, _, value = part.partition(b'\r\n\r\n')
        name = re.search(rb'[; ]name="([^"]*)"', head)
        file_name = re.search(rb'filename="([^"]*)"', head)
        if name is not None:
            fields[name.group(1).decode()] = (file_name.group(1).decode() if file_name else None,
                                              value[:-2] if value.endswith(b'\r\n') else value)
    return fields


def flag(fields, name):
    return fields.get(name, (None, b'false'))[1].decode().strip().lower() == 'true'


def read_configuration(data):
    """The configuration of an exported file, or None if it is not one."""
    try:
        with tarfile.open(fileobj=io.BytesIO(data), mode='r:gz') as archive:
            configuration = json.load(archive.extractfile(CONFIGURATION_MEMBER))
    except Exception:
        return None
    return configuration if isinstance(configuration, dict) and 'model' in configuration else None


def identity(configuration):
    return {'model': configuration.get('model'), 'tpeversion': configuration.get('tpeversion')}


def apply(device, file_name):
    """Applies an uploaded file: the device takes its settings and restarts."""
    configuration = device['uploads'].pop(file_name)
    if identity(configuration) != identity({'model': device['model'], 'tpeversion': device['software']}):
        return error(400, 'The configuration file was made for another model or software version')
    device['settings'] = configuration.get('settings', {})
    device['tokens'] = set()
    device['restart_until'] = time.monotonic() + RESTART_SECONDS
    return reply(200, {'data': {'fileName': file_name}})


def upload_configuration(device, request):
    fields = form(request)
    if not fields or 'file' not in fields or not fields['file'][0]:
        return error(400, 'A configuration file is required')
    file_name, data = fields['file']
    if flag(fields, 'encryption'):
        # Exports are never encrypted here, so no password can decrypt an uploaded file.
        return error(400, 'The configuration file cannot be decrypted with this password')
    configuration = read_configuration(data)
    if configuration is None:
        return error(400, 'Not a configuration file')
    device['uploads'][file_name] = configuration
    current = {'model': device['model'], 'tpeversion': device['software']}
    diff = None if identity(configuration) == current else {'imported': identity(configuration), 'current': current}
    if flag(fields, 'apply') and diff is None:
        return apply(device, file_name)
    return reply(200, {'data': {'fileName': file_name, 'fileSize': len(data), 'diff': diff}})


def apply_configuration(device, request):
    file_name = urllib.parse.unquote(request.path[len(CONFIGURATION_PATH) + 1:])
    if file_name not in device['uploads']:
        return error(404, 'No uploaded configuration file %s' % file_name)
    return apply(device, file_name)


def export_configuration(device, request):
    content = json.dumps({'model': device['model'], 'tpeversion': device['software'],
                          'settings': device['settings']}).encode()
    member = tarfile.TarInfo(CONFIGURATION_MEMBER)
    member.size = len(content)
    buffer = io.BytesIO()
    with tarfile.open(fileobj=buffer, mode='w:gz') as archive:
        archive.addfile(member, io.BytesIO(content))
    return 200, 'application/gzip', buffer.getvalue()


# (method, path) -> function(device, request) returning (status, content type, body)
ROUTES = {
    ('GET', '/api/v1/device/general'): general,
    ('GET', '/api/v1/provisioning'): provisioning,
    ('PUT', '/api/v1/provisioning'): set_provisioning,
    ('PUT', '/api/v1/system/services/sshserver/enable'): ssh_server(True),
    ('PUT', '/api/v1/system/services/sshserver/disable'): ssh_server(False),
    ('GET', '/api/v1/device/leds'): leds,
    ('PUT', '/api/v1/device/leds'): set_leds,
    ('GET', CONFIGURATION_PATH): export_configuration,
    ('POST', CONFIGURATION_PATH): upload_configuration,
}
# (method, path prefix) -> the same, for paths that end in a name
PREFIX_ROUTES = {
    ('DELETE', CONFIGURATION_PATH + '/'): apply_configuration,
}
