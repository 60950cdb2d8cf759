"""Device part of the network stand-in: each device of the devices file answers at the IPv6
link-local address its MAC gives (EUI-64), port 8443, and keeps its own state: sessions, the
provisioning schedule, the SSH service, the LEDs, its configuration and uploaded configuration
files, its clock, its account's password and its cloud settings (DLM certificate and connection,
Azure IoT Hub / IoT Edge connection strings, AWS certificates). Applying a configuration or a
software package restarts the device for a few seconds, during which it refuses connections."""
import base64
import binascii
import datetime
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

import iothub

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
# The time zones a device offers (its zone info): country code, zone name.
ZONES = (('TW', 'Asia/Taipei'), ('JP', 'Asia/Tokyo'), ('DE', 'Europe/Berlin'), ('GB', 'Europe/London'),
         ('US', 'America/New_York'), ('', 'UTC'))
PEM = re.compile(r'-----BEGIN ([A-Z ]+)-----\s+([A-Za-z0-9+/=\s]+?)\s*-----END \1-----\s*$')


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
                        state['time'] = {'timezone': 'UTC', 'offset': 0, 'lastUpdateTime': None,
                                         'ntp': {'enable': False, 'source': 'timeserver', 'server': 'pool.ntp.org',
                                                 'gpsLongJump': False, 'interval': 3600}}
                        state['cloud'] = {}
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


def now():
    return datetime.datetime.now(datetime.timezone.utc)


def device_time(device, request):
    clock = device['time']
    return reply(200, {'data': {'type': 'ntp' if clock['ntp']['enable'] else 'manual', 'lastUpdateTime': clock['lastUpdateTime'],
                                'time': (now() + datetime.timedelta(seconds=clock['offset'])).isoformat(),
                                'timezone': clock['timezone'], 'ntp': clock['ntp']}})


def set_time(device, request):
    """Sets the clock (an ISO 8601 time with its offset), the time zone and the NTP settings."""
    body = json_body(request)
    if not isinstance(body, dict) or not isinstance(body.get('ntp'), dict) or not isinstance(body['ntp'].get('enable'), bool):
        return error(400, 'time, timezone and ntp.enable are required')
    if body.get('timezone') not in [name for _, name in ZONES]:
        return error(400, 'Unknown time zone: %s' % body.get('timezone'))
    try:
        when = datetime.datetime.fromisoformat(body.get('time'))
    except (TypeError, ValueError):
        when = None
    if when is None or when.tzinfo is None:
        return error(400, 'time must be ISO 8601 with its offset')
    clock = device['time']
    clock['offset'] = (when - now()).total_seconds()
    clock['timezone'] = body['timezone']
    clock['ntp'] = {key: body['ntp'].get(key, value) for key, value in clock['ntp'].items()}
    clock['lastUpdateTime'] = now().isoformat()
    return device_time(device, request)


def zone_info(device, request):
    return reply(200, {'data': {'zone': [{'cca2': code, 'name': name} for code, name in ZONES]}})


def upgrade(device, request):
    """Installs a software package (JSON naming its version) and restarts."""
    fields = form(request)
    if not fields or 'file' not in fields or not fields['file'][0]:
        return error(400, 'A software package is required')
    try:
        package = json.loads(fields['file'][1])
    except ValueError:
        package = None
    version = package.get('version') if isinstance(package, dict) else None
    if not isinstance(version, str) or not re.fullmatch(r'\d+(\.\d+){1,3}', version):
        return error(400, 'Not a software package')
    device['software'] = version
    device['tokens'] = set()
    device['restart_until'] = time.monotonic() + RESTART_SECONDS
    return reply(200, {'data': {'fileName': fields['file'][0], 'version': version}})


def set_password(device, request):
    """The logged-in account's new password; its sessions end."""
    body = json_body(request)
    if not isinstance(body, dict) or body.get('oldPassword') != device['password']:
        return error(400, 'The old password is incorrect')
    if not isinstance(body.get('newPassword'), str) or len(body['newPassword']) < 8:
        return error(400, 'The new password needs at least 8 characters')
    device['password'] = body['newPassword']
    device['tokens'] = set()
    return reply(200, {'data': {'name': device['account']}})


def pem(text, kind):
    """Whether text is one PEM block of that kind ('CERTIFICATE', or 'PRIVATE KEY' for any key)."""
    found = PEM.match(text.strip()) if isinstance(text, str) else None
    if found is None or not found.group(1).endswith(kind):
        return False
    try:
        base64.b64decode(''.join(found.group(2).split()), validate=True)
    except binascii.Error:
        return False
    return True


def set_dlm(device, request):
    """The DLM certificate and key of the device's enrolment, and its auto-connect settings."""
    body = json_body(request)
    if not isinstance(body, dict) or not pem(body.get('cert'), 'CERTIFICATE') or not pem(body.get('key'), 'PRIVATE KEY'):
        return error(400, 'A PEM certificate and key are required')
    if not isinstance(body.get('enable'), bool) or not isinstance(body.get('retryDelaySec'), int):
        return error(400, 'enable and retryDelaySec are required')
    device['cloud']['dlm'] = dict(body)
    return reply(200, {'data': {k: v for k, v in body.items() if k != 'key'}})


def update_dlm(device, request):
    body = json_body(request)
    connection = body.get('connection') if isinstance(body, dict) else None
    if 'dlm' not in device['cloud']:
        return error(400, 'No DLM certificate on the device')
    if not isinstance(connection, dict) or not connection.get('picTarget') or not isinstance(connection.get('enable'), bool):
        return error(400, 'connection.picTarget and connection.enable are required')
    device['cloud']['dlm']['connection'] = connection
    return reply(200, {'data': {'connection': connection}})


def hub_identity(connection_string):
    """The IoT Hub identity a device connection string names, if its key is the identity's."""
    fields = dict(part.partition('=')[::2] for part in (connection_string or '').split(';'))
    identity = iothub.device(fields.get('HostName'), fields.get('DeviceId'))
    if identity is None or identity['authentication']['symmetricKey']['primaryKey'] != fields.get('SharedAccessKey'):
        return None
    return identity


def set_azure(edge):
    def route(device, request):
        body = json_body(request)
        provisioning = body.get('provisioning') if isinstance(body, dict) else None
        if not isinstance(provisioning, dict) or not isinstance(provisioning.get('enable'), bool):
            return error(400, 'provisioning settings are required')
        identity = hub_identity(provisioning.get('connectionString'))
        if identity is None:
            return error(400, 'The IoT Hub does not accept this connection string')
        if edge and not identity['capabilities']['iotEdge']:
            return error(400, 'The IoT Hub identity is not an IoT Edge device')
        device['cloud']['azureIotEdge' if edge else 'azureIotHub'] = body
        return reply(200, {'data': body})
    return route


def set_aws(device, request):
    """The AWS IoT settings with the device certificate, its key and the root CA (multipart)."""
    fields = form(request) or {}
    for name, kind in (('caCertFile', 'CERTIFICATE'), ('caPkFile', 'PRIVATE KEY'), ('rootCaCertFile', 'CERTIFICATE')):
        if name not in fields or not fields[name][0] or not pem(fields[name][1].decode('latin-1'), kind):
            return error(400, '%s must be a PEM %s file' % (name, kind.lower()))
    try:
        provisioning = json.loads(fields['provisioning'][1]) if 'provisioning' in fields else None
    except ValueError:
        provisioning = None
    if not isinstance(provisioning, dict):
        return error(400, 'provisioning must be a JSON object')
    device['cloud']['aws'] = {'provisioning': provisioning, 'files': {n: fields[n][0] for n in ('caCertFile', 'caPkFile', 'rootCaCertFile')}}
    return reply(200, {'data': device['cloud']['aws']})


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
    ('GET', '/api/v1/device/time'): device_time,
    ('PATCH', '/api/v1/device/time'): set_time,
    ('GET', '/api/v1/device/zoneinfo'): zone_info,
    ('POST', '/api/v1/upgrades'): upgrade,
    ('PUT', '/api/v1/users/me/password'): set_password,
    ('POST', '/api/v1/dlm'): set_dlm,
    ('PATCH', '/api/v1/dlm'): update_dlm,
    ('PUT', '/api/v1/azure-device'): set_azure(False),
    ('PATCH', '/api/v1/azure-iotedge'): set_azure(True),
    ('PUT', '/api/v1/aws'): set_aws,
}
# (method, path prefix) -> the same, for paths that end in a name
PREFIX_ROUTES = {
    ('DELETE', CONFIGURATION_PATH + '/'): apply_configuration,
}
