"""Update-repository part of the network stand-in: stands in for the update repository of each
DLM environment (the hosts AutoUpdateUCO.GetNewVersionInfo picks, port 443). Its data (newest
package, release notes, eligible models) is the file STUB_UPDATE_FILE (else update.json beside
this file), read again on each request so a test can switch it:
  GET /api/v1/upgrade               the newest package (UpdateInfo) when its version is newer than
                                    clientVersion (the version the repository has for this client:
                                    the request names none), else 404
  GET /package/<name>/release-note  its release notes (CloudRelseaseNote)
  GET /package/<name>.zip           the package: a zip made on the fly holding a small text file
  GET /api/v1/eligible-devices      the eligible-device list {"data": {"models": [...]}}
With "down": true every request answers 503."""
import io
import json
import os
import zipfile

HOSTS = ('repo.cloud.example', 'repo.stage.example', 'repo.dev.example')
DATA_FILE = os.environ.get('STUB_UPDATE_FILE') or os.path.join(
    os.path.dirname(os.path.abspath(__file__)), 'update.json')


def match(host, port):
    return host if port == 443 and host in HOSTS else None


def reply(status, data):
    return status, 'application/json', json.dumps(data)


def error(status, message):
    return reply(status, {'error': {'message': message}})


def version(text):
    return tuple(int(part) for part in text.split('.'))


def package_zip(package):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as archive:
        archive.writestr('readme.txt', '%s %s (%s): placeholder package of the update repository stand-in\n'
                         % (package['name'], package['version'], package['buildNumber']))
    return buffer.getvalue()


def handle(request):
    with open(DATA_FILE) as f:
        data = json.load(f)
    if data.get('down'):
        return error(503, 'Service unavailable')
    package = data['package']
    base = 'https://%s/package/%s' % (request.host, package['name'])
    if request.method != 'GET':
        return error(405, 'Method not allowed')
    if request.path == '/api/v1/upgrade':
        if version(package['version']) <= version(data['clientVersion']):
            return error(404, 'No newer version')
        return reply(200, {'data': {
            'id': 1, 'category': 'software', 'packageName': package['name'], 'displayName': 'Provisioning service',
            'description': 'Provisioning service ' + package['version'], 'version': package['version'],
            'buildNumber': package['buildNumber'], 'status': 'released', 'message': '',
            'size': len(package_zip(package)), 'publisher': 'update repository stand-in',
            'downloadUrl': base + '.zip', 'checksumUrl': '', 'signatureUrl': '',
            'releaseNoteUrl': base + '/release-note', 'dependency': {},
            'publishedAt': '', 'createdAt': '', 'updatedAt': ''}})
    if request.path == '/package/%s/release-note' % package['name']:
        return reply(200, {'data': {'newVersion': {'version': package['version'], 'releaseNote': package['releaseNote']}}})
    if request.path == '/package/%s.zip' % package['name']:
        return 200, 'application/zip', package_zip(package)
    if request.path == '/api/v1/eligible-devices':
        return reply(200, {'data': {'models': data['models']}})
    return error(404, 'Not found')
