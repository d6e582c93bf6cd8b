"""Stand-in for the storage service: server.py FOLDER PORT."""
import json, os, shutil, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

ROOT = os.path.abspath(sys.argv[1])


def find(id):
    # 'me' is the root; an item's id is its kind and its path, with ':' for '/'
    name = id.partition('.')[2].replace(':', '/')
    path = os.path.join(ROOT, name) if name else ROOT if id == 'me' else ''
    return path if os.path.exists(path) else None


def item(path):
    kind = 'folder' if os.path.isdir(path) else 'file'
    return {'id': kind + '.' + os.path.relpath(path, ROOT).replace('/', ':'), 'name': os.path.basename(path),
            'size': os.path.getsize(path), 'type': kind,
            'updated_time': time.strftime('%Y-%m-%dT%H:%M:%S+0000', time.gmtime(os.path.getmtime(path)))}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        id, _, rest = unquote(self.path[6:]).replace('me/skydrive', 'me', 1).partition('/')
        path, method, status, answer = find(id), self.command, 200, b''
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        args = {} if rest else json.loads(body or '{}')
        if path is None:
            status, answer = 404, {'error': {'code': 'resource_not_found', 'message': id}}
        elif rest == 'files':
            answer = {'data': [item(os.path.join(path, name)) for name in sorted(os.listdir(path))]}
        elif method == 'GET':
            answer = open(path, 'rb').read()
        elif method == 'DELETE':
            status = 204
            shutil.rmtree(path) if os.path.isdir(path) else os.remove(path)
        else:
            if rest:
                new = os.path.join(path, rest[6:])
                open(new, 'wb').write(body)
            elif method == 'POST':
                new = os.path.join(path, args['name'])
                os.mkdir(new)
            else:
                new = os.path.join(find(args['destination']) if method == 'MOVE' else os.path.dirname(path),
                                   args.get('name', os.path.basename(path)))
                shutil.move(path, new)
            status, answer = 200 if method == 'PUT' and not rest else 201, item(new)
        answer = answer if isinstance(answer, bytes) else json.dumps(answer).encode()
        self.send_response(status)
        self.send_header('Content-Length', str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    do_PUT = do_POST = do_DELETE = do_MOVE = do_GET


ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Handler).serve_forever()
