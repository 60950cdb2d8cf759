"""DLM part of the network stand-in: the vendor's device-lifecycle cloud service at the hosts
DeviceApi(env, login) names (one service per environment, port 443). It keeps its own accounts
and TPE projects (below), logs an account in, lists the projects, enrols devices by MAC in a
project (a generated certificate and key per enrolment) and lists a project's devices."""
import json
import os
import secrets
import subprocess
import tempfile
import threading
import uuid

HOSTS = ('demo.cloud-prod.example', 'dev.cloud-service.example',
         'stage.cloud-service.example', 'cloud-service.example')
# The stand-in's own accounts (email -> password) and projects of every environment.
ACCOUNTS = {'provisioner@example.com': 'Dlm@2026'}
PROJECTS = (('6c1f0a52-0001', 'Factory A', 'TPE'), ('6c1f0a52-0002', 'Factory B', 'TPE'),
            ('6c1f0a52-0003', 'Lab gateways', 'PLATFORM'))
_lock = threading.Lock()
_services = {}


def match(host, port):
    return host if port == 443 and host in HOSTS else None


def service(host):
    """The state of one environment: its tokens and its enrolments by MAC."""
    if host not in _services:
        _services[host] = {'tokens': {}, 'enrolments': {}}
    return _services[host]


def reply(status, data):
    return status, 'application/json', json.dumps(data)


def error(status, message):
    return reply(status, {'error': {'message': message}})


def certificate(common_name):
    """A new key and a certificate for it, made with openssl, both as PEM text."""
    with tempfile.TemporaryDirectory() as folder:
        key, cert = os.path.join(folder, 'device.key'), os.path.join(folder, 'device.crt')
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1',
                        '-nodes', '-keyout', key, '-out', cert, '-days', '365', '-subj', '/CN=' + common_name],
                       check=True, capture_output=True)
        with open(cert) as c, open(key) as k:
            return c.read(), k.read()


def handle(request):
    with _lock:
        state = service(request.key)
        if request.method == 'POST' and request.path == '/api/v1/login':
            login = json.loads(request.body or b'{}')
            if ACCOUNTS.get(login.get('email')) != login.get('password') or not login.get('password'):
                return error(401, 'Incorrect email or password')
            token = secrets.token_hex(16)
            state['tokens'][token] = login['email']
            return reply(200, {'data': {'token': token, 'user': {'email': login['email']}}})
        if request.headers.get('Authorization', '').replace('Bearer ', '', 1) not in state['tokens']:
            return error(401, 'Unauthorized')
        parts = request.path.strip('/').split('/')
        if request.method == 'GET' and request.path == '/api/v1/projects':
            return projects(request)
        if len(parts) == 5 and parts[:3] == ['api', 'v1', 'projects']:
            project = next((p for p in PROJECTS if p[0] == parts[3]), None)
            if project is None:
                return error(404, 'Project not found')
            if request.method == 'POST' and parts[4] == 'enroll':
                return enroll(state, project, request)
            if request.method == 'GET' and parts[4] == 'devices':
                devices = [d for d in state['enrolments'].values() if d['projectId'] == project[0]]
                return reply(200, {'count': len(devices), 'data': devices})
        return error(404, 'Not found')


def projects(request):
    kind = request.query.get('type')
    found = [{'projectId': p[0], 'name': p[1], 'description': p[2] + ' project', 'userList': [],
              'createdAt': '2026-01-05T08:00:00Z', 'updatedAt': '2026-01-05T08:00:00Z'}
             for p in PROJECTS if kind is None or p[2] == kind]
    return reply(200, {'count': len(found), 'data': found, 'limit': 100, 'maxProject': 20, 'offset': 0})


def enroll(state, project, request):
    if request.query.get('mode') != 'text':
        return error(400, 'Only mode=text is served')
    device = json.loads(request.body or b'{}')
    mac, serial = (device.get('mac') or '').upper(), device.get('serialNumber') or ''
    if not mac or not serial or not device.get('modelName'):
        return error(400, 'mac, modelName and serialNumber are required')
    enrolled = state['enrolments'].get(mac)
    if enrolled is not None and enrolled['projectId'] != project[0]:
        return error(409, 'MAC address is conflict')
    if any(d['serialNumber'] == serial and d['projectId'] != project[0] for d in state['enrolments'].values()):
        return error(409, 'ProjectId is not match')
    if enrolled is None:
        enrolled = {'deviceId': str(uuid.uuid4()), 'projectId': project[0], 'mac': mac,
                    'serialNumber': serial, 'modelName': device['modelName']}
        state['enrolments'][mac] = enrolled
    cert, key = certificate(enrolled['deviceId'])
    return reply(201, {'data': {'deviceId': enrolled['deviceId'], 'enrollCert': cert, 'enrollPK': key}})
