"""Azure IoT Hub part of the network stand-in: the device registry of the hubs below at
https://{hub}/devices/{id}?api-version=... (GET, PUT create, DELETE), each request signed with a
shared access signature (DeviceApi.createToken) made from the hub's policy name and key, the
stand-in's own data that a test's connection string carries."""
import base64
import hashlib
import hmac
import json
import secrets
import threading
import time
import urllib.parse
import uuid

# hub host -> (shared access policy name, its key)
HUBS = {'provision-hub.azure-devices.net': ('iothubowner', 'c3RhbmQtaW4gaHViIGtleSBmb3IgdGhlIHRlc3RzIQ==')}
_lock = threading.Lock()
_registries = {host: {} for host in HUBS}


def match(host, port):
    return host if port == 443 and host in HUBS else None


def reply(status, data):
    return status, 'application/json', json.dumps(data)


def error(status, code, message):
    return reply(status, {'Message': 'ErrorCode:%s;%s' % (code, message), 'ExceptionMessage': ''})


def authorized(host, header):
    """True for 'SharedAccessSignature sr=..&sig=..&se=..&skn=..' signed with the hub's key, unexpired."""
    if not header.startswith('SharedAccessSignature '):
        return False
    fields = dict(f.partition('=')[::2] for f in header[len('SharedAccessSignature '):].split('&'))
    key_name, key = HUBS[host]
    try:
        expiry = int(fields.get('se', ''))
    except ValueError:
        return False
    resource = urllib.parse.unquote_plus(fields.get('sr', '')).lower()
    if fields.get('skn') != key_name or expiry < time.time() or resource.split('/')[0] != host:
        return False
    signed = hmac.new(base64.b64decode(key), (fields['sr'] + '\n' + fields['se']).encode(), hashlib.sha256).digest()
    return hmac.compare_digest(base64.b64encode(signed).decode(), urllib.parse.unquote_plus(fields.get('sig', '')))


def handle(request):
    if not authorized(request.key, request.headers.get('Authorization', '')):
        return error(401, 'IotHubUnauthorizedAccess', 'Unauthorized')
    parts = request.path.strip('/').split('/')
    if len(parts) != 2 or parts[0] != 'devices' or not request.query.get('api-version'):
        return error(404, 'NotFound', 'No route for ' + request.path)
    device_id = urllib.parse.unquote(parts[1])
    with _lock:
        registry = _registries[request.key]
        device = registry.get(device_id)
        if request.method == 'GET':
            return reply(200, device) if device else error(404, 'DeviceNotFound', 'Device %s not registered' % device_id)
        if request.method == 'PUT':
            return create(registry, device_id, request)
        if request.method == 'DELETE':
            if device is None:
                return error(404, 'DeviceNotFound', 'Device %s not registered' % device_id)
            del registry[device_id]
            return 204, 'application/json', ''
    return error(405, 'MethodNotAllowed', request.method)


def create(registry, device_id, request):
    try:
        body = json.loads(request.body or b'{}')
    except ValueError:
        return error(400, 'ArgumentInvalid', 'The body is not JSON')
    if body.get('deviceId') != device_id:
        return error(400, 'ArgumentInvalid', 'deviceId of the body differs from the path')
    if device_id in registry:
        return error(409, 'DeviceAlreadyExists', 'A device with ID %s is already registered' % device_id)
    key = lambda: base64.b64encode(secrets.token_bytes(32)).decode()
    registry[device_id] = {
        'deviceId': device_id, 'generationId': str(uuid.uuid4().int)[:18], 'etag': secrets.token_hex(6),
        'connectionState': 'Disconnected', 'status': 'enabled', 'statusReason': None,
        'connectionStateUpdatedTime': '0001-01-01T00:00:00Z', 'statusUpdatedTime': '0001-01-01T00:00:00Z',
        'lastActivityTime': '0001-01-01T00:00:00Z', 'cloudToDeviceMessageCount': 0,
        'authentication': {'symmetricKey': {'primaryKey': key(), 'secondaryKey': key()},
                           'x509Thumbprint': {'primaryThumbprint': None, 'secondaryThumbprint': None}, 'type': 'sas'},
        'capabilities': {'iotEdge': bool((body.get('capabilities') or {}).get('iotEdge'))}}
    return reply(200, registry[device_id])


def device(host, device_id):
    """The registry entry of a device (for the device part: its connection string's identity)."""
    with _lock:
        return _registries.get(host, {}).get(device_id)
