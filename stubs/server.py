"""Stand-in for the server, for trying the widget here (Python 3 standard library only).

python3 stubs/server.py [PORT] listens on 127.0.0.1 (port 8765 by default, 0 for a free one) and
prints a fresh sign-in link, which plays the email: it signs in one session, once.
"""
import http.server, secrets, sys

PAGE = '<html><head><title>%s</title></head><body>%s</body></html>'
DESKTOP = ('<a href="/desktop">Desktop</a> <a href="https://example.com/" target="_blank">HTTPS elsewhere</a> '
           '<a href="http://example.com/" target="_blank">HTTP elsewhere</a> <a href="http://example.org/">Another host</a>')
token, sessions = secrets.token_urlsafe(32), set()


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, code, location=None, body='', cookie=None):
        self.send_response(code)
        if location:
            self.send_header('Location', location)
        if cookie:
            self.send_header('Set-Cookie', 'session=%s; Path=/' % cookie)
        self.send_header('Content-Length', str(len(body.encode())))
        self.end_headers()
        self.wfile.write(body.encode())

    def do_GET(self):
        global token
        path, _, query = self.path.partition('?')
        cookies = [c.strip() for c in self.headers.get('Cookie', '').split(';')]
        if path == '/access':
            if token and query == 't=' + token:
                token, session = None, secrets.token_urlsafe(16)
                sessions.add('session=' + session)
                return self.send(302, '/desktop/window', cookie=session)
            return self.send(302, '/login')
        if path in ('/desktop/window', '/desktop'):
            return self.send(200, body=PAGE % ('Desktop', DESKTOP)) if sessions.intersection(cookies) else self.send(302, '/login')
        if path == '/login':
            return self.send(200, body=PAGE % ('Sign in', 'Open the sign-in link from your email.'))
        self.send(404, body=PAGE % ('Not found', ''))


server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Handler)
print('http://127.0.0.1:%d/access?t=%s' % (server.server_address[1], token), flush=True)
server.serve_forever()
