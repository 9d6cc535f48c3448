#!/usr/bin/env python3
"""Stand-in for the outside services that the plug-ins call (SoldeDex, Microsoft sign-in and
Business Central, Exact Online, Efficy, FileVine, Odoo, Intuit sign-in and QuickBooks, Zendesk).

An HTTP proxy on 127.0.0.1: CONNECT tunnels are answered and served as TLS with the stub
certificate, plain absolute-URI requests are served too. Each request is dispatched on its host to a
small replacement of that service, written from the plug-in's own calls: only the endpoints, fields
and errors that the plug-in uses. Records are read from $STUB_DATA on every request. Sign-in
endpoints are plain stand-ins that issue tokens for the clients and refresh tokens they know.

usage: server.py CERT KEY PORTFILE
"""
import base64
import hashlib
import http.server
import json
import operator
import os
import re
import secrets
import socketserver
import sqlite3
import ssl
import sys
import threading
import urllib.parse
import xml.etree.ElementTree as ET
import xmlrpc.client
import xmlrpc.server
from xml.sax.saxutils import escape

LOCK = threading.Lock()


def load(name):
    """One data file of $STUB_DATA, with every {"generate": {...}} entry of a list expanded."""
    with open(os.path.join(os.environ['STUB_DATA'], name + '.json'), encoding='utf-8') as f:
        return expand(json.load(f))


def expand(value):
    """{"generate": {"count": N, "start": S, "item": {...}}} in a list gives N items whose strings
    have {n} replaced by S, S+1, ... (a string that is only "{n}" gives the number itself)."""
    if isinstance(value, dict):
        return {k: expand(v) for k, v in value.items()}
    if isinstance(value, list):
        result = []
        for item in value:
            if isinstance(item, dict) and 'generate' in item:
                rule = item['generate']
                for n in range(rule.get('start', 1), rule.get('start', 1) + rule['count']):
                    result.append(fill(rule['item'], n))
            else:
                result.append(expand(item))
        return result
    return value


def fill(value, n):
    if isinstance(value, dict):
        return {k: fill(v, n) for k, v in value.items()}
    if isinstance(value, list):
        return [fill(v, n) for v in value]
    if value == '{n}':
        return n
    if isinstance(value, str):
        return value.replace('{n}', str(n))
    return value


class Tokens:
    """Tokens of one sign-in service. Issued refresh tokens are used once (the new one replaces
    them) unless the data sets rotate_refresh_tokens to false; refresh and access tokens listed in
    the data stay valid."""

    def __init__(self):
        self.access = set()
        self.refresh = set()
        self.codes = {}

    def known_client(self, data, client_id, client_secret):
        return any(c['client_id'] == client_id and c['client_secret'] == client_secret
                   for c in data.get('clients', []))

    def issue(self, prefix):
        with LOCK:
            access, refresh = prefix + '-at-' + secrets.token_hex(8), prefix + '-rt-' + secrets.token_hex(8)
            self.access.add(access)
            self.refresh.add(refresh)
        return access, refresh

    def use_refresh(self, data, token):
        with LOCK:
            if token in self.refresh:
                if data.get('rotate_refresh_tokens', True):
                    self.refresh.discard(token)
                return True
        return token in data.get('refresh_tokens', [])

    def valid_access(self, data, header):
        token = (header or '')[len('Bearer '):] if (header or '').startswith('Bearer ') else None
        return token is not None and (token in self.access or token in data.get('access_tokens', []))


class Request:
    def __init__(self, method, host, target, headers, body):
        self.method, self.host, self.headers, self.body = method, host, headers, body
        parts = urllib.parse.urlsplit(target)
        self.path = parts.path
        self.query = urllib.parse.parse_qs(parts.query, keep_blank_values=True)

    def arg(self, name, default=None):
        return self.query.get(name, [default])[0]

    def form(self):
        """The form body, or None unless it is sent as application/x-www-form-urlencoded."""
        if (self.headers.get('Content-Type') or '').split(';')[0].strip().lower() != 'application/x-www-form-urlencoded':
            return None
        return {k: v[0] for k, v in urllib.parse.parse_qs(self.body.decode('utf-8'), keep_blank_values=True).items()}

    def json(self):
        return json.loads(self.body.decode('utf-8'))

    def url(self, path):
        return 'https://' + self.host + path


def reply(status, body, content_type='application/json', headers=None):
    if not isinstance(body, (bytes, str)):
        body = json.dumps(body)
    if isinstance(body, str):
        body = body.encode('utf-8')
    return status, content_type, body, headers or {}


def oauth_error(description):
    return reply(400, {'error': 'invalid_grant', 'error_description': description})


def refresh_grant(tokens, data, form, prefix, client=None):
    """A refresh_token or authorization_code grant for a known client, else a 400 refusal."""
    if form is None:
        return None, reply(400, {'error': 'invalid_request', 'error_description': 'The body must be application/x-www-form-urlencoded'})
    client_id, client_secret = client or (form.get('client_id'), form.get('client_secret'))
    if not tokens.known_client(data, client_id, client_secret):
        return None, oauth_error('Unknown client or wrong client secret')
    grant = form.get('grant_type')
    if grant == 'refresh_token' and tokens.use_refresh(data, form.get('refresh_token')):
        return tokens.issue(prefix), None
    if grant == 'authorization_code':
        with LOCK:
            code_client = tokens.codes.pop(form.get('code'), None)
        if code_client == client_id:
            return tokens.issue(prefix), None
        return None, oauth_error('The authorization code is unknown or used')
    return None, oauth_error('The refresh token is unknown, used or expired')


# ---------------------------------------------------------------- SoldeDex (n4a.quebble.com)
SOLDEDEX_SESSIONS = {}


def soldedex(req):
    data = load('soldedex')
    if req.method == 'POST' and req.path == '/web-api/login':
        for account in data['accounts']:
            if account['login'] == req.arg('login') and account['password'] == req.arg('password'):
                token = secrets.token_hex(16)
                with LOCK:
                    SOLDEDEX_SESSIONS[token] = account['login']
                return reply(200, {'success': True, 'data': {'access_token': token}})
        return reply(200, {'success': False, 'errors': {'message': 'Invalid login or password'}})
    if req.method == 'GET' and req.path == '/web-api/get-parents':
        login = SOLDEDEX_SESSIONS.get(req.headers.get('Authorization', '')[len('Bearer '):])
        account = next((a for a in data['accounts'] if a['login'] == login), None)
        if account is None:
            return reply(401, {'success': False, 'errors': {'message': 'Unauthenticated'}})
        if 'error' in account:
            return reply(200, {'success': False, 'errors': {'message': account['error']}})
        return reply(200, {'success': True, 'data': account['parents']})
    return None


# ---------------------------------------------------------------- Microsoft sign-in, Business Central
MICROSOFT = Tokens()


def microsoft_login(req):
    if req.method == 'POST' and req.path == '/common/oauth2/v2.0/token':
        issued, error = refresh_grant(MICROSOFT, load('businesscentral'), req.form(), 'bc')
        if error:
            return error
        return reply(200, {'access_token': issued[0], 'refresh_token': issued[1]})
    return None


def business_central(req):
    data = load('businesscentral')
    if not MICROSOFT.valid_access(data, req.headers.get('Authorization')):
        return reply(401, {'error': {'code': 'Authentication_InvalidCredentials', 'message': 'The credentials provided are incorrect'}})
    base = '/v2.0/production/api/v2.0/companies'
    if req.method == 'GET' and req.path == base:
        return reply(200, {'value': [{'id': c['id'], 'name': c['name']} for c in data['companies']]})
    match = re.fullmatch(re.escape(base) + r'\(([^)]+)\)/contacts', req.path)
    if req.method == 'GET' and match:
        company = next((c for c in data['companies'] if c['id'] == match.group(1)), None)
        if company is None:
            return reply(404, {'error': {'code': 'BadRequest_ResourceNotFound', 'message': 'Company not found'}})
        skip, top = int(req.arg('$skip', '0')), int(req.arg('$top', '100'))
        return reply(200, {'value': company['contacts'][skip:skip + top]})
    return None


# ---------------------------------------------------------------- Exact Online (start.exactonline.*)
EXACT = Tokens()


def exact_online(req):
    data = load('exactonline')
    if req.method == 'POST' and req.path == '/api/oauth2/token':
        # Each server knows only the clients registered for it.
        clients = [c for c in data['clients'] if req.host in c['hosts']]
        issued, error = refresh_grant(EXACT, dict(data, clients=clients), req.form(), 'exact')
        if error:
            return error
        return reply(200, {'access_token': issued[0], 'expires_in': '600', 'refresh_token': issued[1]})
    if not EXACT.valid_access(data, req.headers.get('Authorization')):
        return reply(401, 'Unauthorized', 'text/plain')
    if req.method == 'GET' and req.path == '/api/v1/current/Me':
        return reply(200, {'d': {'results': [{'CurrentDivision': data['current_division']}]}})
    match = re.fullmatch(r'/api/v1/(\d+)/(hrm/Divisions|bulk/crm/Accounts|bulk/crm/Contacts)', req.path)
    if req.method != 'GET' or not match:
        return None
    if match.group(2) == 'hrm/Divisions':
        return reply(200, {'d': {'results': [{'Code': d['Code'], 'Description': d['Description']} for d in data['divisions']]}})
    division = next((d for d in data['divisions'] if str(d['Code']) == match.group(1)), None)
    if division is None:
        return reply(403, {'error': {'message': {'value': 'Forbidden division'}}})
    items = division[match.group(2).split('/')[-1].lower()]
    skip, size = int(req.arg('$skiptoken', '0')), data['page_size']
    fields = req.arg('$select', '').split(',')
    page = {'results': [{k: v for k, v in item.items() if k in fields} for item in items[skip:skip + size]]}
    if skip + size < len(items):
        page['__next'] = req.url(req.path + '?' + urllib.parse.urlencode({'$select': req.arg('$select', ''), '$skiptoken': skip + size}))
    return reply(200, {'d': page})


# ---------------------------------------------------------------- Efficy (SOAP on the Url's host)
def efficy(req):
    if req.method != 'POST' or not req.path.endswith('/SOAP'):
        return None
    data = load('efficy')
    envelope = ET.fromstring(req.body)
    logon = next(e for e in envelope.iter() if e.tag.endswith('logon'))
    if not any(a['database'] == logon.get('database') and a['user'] == logon.get('user') and a['password'] == logon.get('password')
               for a in data['accounts']):
        return soap_fault('Logon failed: unknown database "%s" or wrong user or password' % logon.get('database'))
    db = sqlite3.connect(':memory:')
    db.create_function('ISNULL', 2, lambda value, default: default if value is None else value)
    for table, rows in data['tables'].items():
        columns = list(rows[0].keys())
        db.execute('CREATE TABLE %s (%s)' % (table, ', '.join(columns)))
        db.executemany('INSERT INTO %s VALUES (%s)' % (table, ', '.join('?' * len(columns))),
                       [[row.get(c) for c in columns] for row in rows])
    # sqlite reads a bare ISNULL as its postfix operator; quoted, it calls the registered function.
    sql = re.sub(r'\bISNULL\s*\(', '"ISNULL"(', next(e for e in envelope.iter() if e.tag == 'sql').text, flags=re.I)
    try:
        cursor = db.execute(sql)
    except sqlite3.Error as e:
        return soap_fault('SQL failed: %s' % e)
    names = [d[0] for d in cursor.description]
    rows = ''.join('<row>%s</row>' % ''.join('<%s>%s</%s>' % (n, escape('' if v is None else str(v)), n) for n, v in zip(names, row))
                   for row in cursor.fetchall())
    return reply(200, '<SOAP-ENV:Envelope xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope"><SOAP-ENV:Body>'
                      '<efficy:api xmlns:efficy="http://www.efficy.com"><datacontainer><data>%s</data></datacontainer>'
                      '</efficy:api></SOAP-ENV:Body></SOAP-ENV:Envelope>' % rows, 'application/xml')


def soap_fault(message):
    # Answered with 200: the plug-in reads the faultstring from the response body.
    return reply(200, '<SOAP-ENV:Envelope xmlns:SOAP-ENV="http://schemas.xmlsoap.org/soap/envelope"><SOAP-ENV:Body>'
                      '<SOAP-ENV:Fault><faultcode>SOAP-ENV:Server</faultcode><faultstring>%s</faultstring></SOAP-ENV:Fault>'
                      '</SOAP-ENV:Body></SOAP-ENV:Envelope>' % escape(message), 'application/xml')


# ---------------------------------------------------------------- FileVine (api.filevine.io/.ca, <company>.api.filevineapp.com)
FILEVINE_SESSIONS = {}


def filevine(req):
    data = load('filevine')
    if req.method == 'POST' and req.path == '/session':
        body = req.json()
        for key in data['keys']:
            expected = hashlib.md5(('%s/%s/%s' % (key['apiKey'], body.get('apiTimestamp'), key['apiSecret'])).encode()).hexdigest()
            if body.get('mode') == 'key' and body.get('apiKey') == key['apiKey'] and body.get('apiHash') == expected:
                access, refresh = secrets.token_hex(16), secrets.token_hex(16)
                with LOCK:
                    FILEVINE_SESSIONS[(access, refresh)] = key['orgId']
                return reply(200, {'accessToken': access, 'refreshToken': refresh, 'orgId': key['orgId']})
        return reply(401, {'message': 'Invalid API key or hash'})
    if req.method == 'GET' and req.path == '/core/contacts':
        access = req.headers.get('Authorization', '')[len('Bearer '):]
        if (access, req.headers.get('x-fv-sessionid')) not in FILEVINE_SESSIONS:
            return reply(401, {'message': 'Invalid or expired session'})
        offset, limit = int(req.arg('offset', '0')), int(req.arg('limit', '50'))
        contacts = data['contacts']
        return reply(200, {'items': contacts[offset:offset + limit], 'hasMore': offset + limit < len(contacts)})
    return None


# ---------------------------------------------------------------- Odoo (XML-RPC on the url's host)
def odoo_database(db):
    database = load('odoo')['databases'].get(db)
    if database is None:
        raise xmlrpc.client.Fault(1, 'database "%s" does not exist' % db)
    return database


def odoo_authenticate(db, login, password, context=None):
    for user in odoo_database(db)['users']:
        if user['login'] == login and user['password'] == password:
            return user['uid']
    return False


ODOO_OPERATORS = {'=': operator.eq, '!=': operator.ne, '>': operator.gt, '>=': operator.ge, '<': operator.lt, '<=': operator.le}


def odoo_matches(record, condition):
    field, comparison, value = condition
    actual = record.get(field)
    if isinstance(actual, int) and isinstance(value, str) and value.lstrip('-').isdigit():
        value = int(value)
    return (comparison in ('=', '!=') or actual is not None) and ODOO_OPERATORS[comparison](actual, value)


def odoo_execute_kw(db, uid, password, model, method, args, kwargs=None):
    database = odoo_database(db)
    if not any(str(u['uid']) == str(uid) and u['password'] == password for u in database['users']):
        raise xmlrpc.client.Fault(3, 'Access Denied')
    if model != 'res.partner' or method != 'search_read':
        raise xmlrpc.client.Fault(2, 'Unsupported call %s.%s' % (model, method))
    kwargs = kwargs or {}
    domain = args[0] if args else []
    records = [r for r in database['partners'] if all(odoo_matches(r, c) for c in domain)]
    if kwargs.get('limit'):
        records = records[:kwargs['limit']]
    fields = kwargs.get('fields') or sorted({k for r in records for k in r})
    return [{f: (False if r.get(f) is None else r[f]) for f in fields} for r in records]


ODOO = xmlrpc.server.SimpleXMLRPCDispatcher(allow_none=False, encoding='utf-8')
ODOO.register_function(odoo_authenticate, 'authenticate')
ODOO.register_function(odoo_execute_kw, 'execute_kw')


def odoo(req):
    if req.method == 'POST' and req.path in ('/xmlrpc/2/common', '/xmlrpc/2/object'):
        return reply(200, ODOO._marshaled_dispatch(req.body), 'text/xml')
    return None


# ---------------------------------------------------------------- Intuit sign-in, QuickBooks
INTUIT = Tokens()


def intuit_authorize(req):
    data = load('quickbooks')
    if req.method == 'GET' and req.path == '/connect/oauth2':
        if req.arg('response_type') != 'code' or not any(c['client_id'] == req.arg('client_id') for c in data['clients']):
            return reply(400, {'error': 'invalid_client'})
        code = secrets.token_hex(8)
        with LOCK:
            INTUIT.codes[code] = req.arg('client_id')
        query = {'code': code, 'realmId': next(iter(data['companies']))}
        if req.arg('state') is not None:
            query['state'] = req.arg('state')
        return reply(302, '', 'text/plain', {'Location': req.arg('redirect_uri') + '?' + urllib.parse.urlencode(query)})
    return None


def intuit_token(req):
    if req.method == 'POST' and req.path == '/oauth2/v1/tokens/bearer':
        client = None
        if req.headers.get('Authorization', '').startswith('Basic '):
            client = base64.b64decode(req.headers['Authorization'][6:]).decode().split(':', 1)
        data = load('quickbooks')
        issued, error = refresh_grant(INTUIT, data, req.form(), 'qb', client)
        if error:
            return error
        body = {'token_type': 'bearer', 'expires_in': data.get('expires_in', 3600), 'access_token': issued[0], 'refresh_token': issued[1]}
        if req.form().get('grant_type') == 'refresh_token' and not data.get('rotate_refresh_tokens', True):
            del body['refresh_token']  # a service that keeps its refresh tokens sends none back
        return reply(200, body)
    return None


def quickbooks(req):
    data = load('quickbooks')
    match = re.fullmatch(r'/v3/company/([^/]+)/query', req.path)
    if req.method != 'GET' or not match:
        return None
    if not INTUIT.valid_access(data, req.headers.get('Authorization')):
        return reply(401, {'fault': {'error': [{'message': 'AuthenticationFailed', 'code': '3200'}], 'type': 'AUTHENTICATION'}})
    company = data['companies'].get(match.group(1))
    query = re.fullmatch(r'select \* from (Customer|Employee) startposition (\d+) maxresults (\d+)', req.arg('query', ''), re.I)
    if company is None or query is None:
        return reply(400, {'Fault': {'Error': [{'Message': 'Unknown company or query'}], 'type': 'ValidationFault'}})
    entity, start, count = query.group(1), int(query.group(2)), int(query.group(3))
    items = company[entity][start - 1:start - 1 + count]
    return reply(200, {'QueryResponse': {entity: items} if items else {}})


# ---------------------------------------------------------------- Zendesk (<account>.zendesk.com)
ZENDESK_FAILED = set()


def zendesk(req):
    data = load('zendesk')
    page_key = '%s?page=%s' % (req.path, req.arg('page', '1'))
    with LOCK:
        if page_key in data.get('fail_once', []) and page_key not in ZENDESK_FAILED:
            ZENDESK_FAILED.add(page_key)
            return reply(500, {'error': 'InternalServerError'})
    credentials = req.headers.get('Authorization', '')
    user = base64.b64decode(credentials[6:]).decode() if credentials.startswith('Basic ') else ''
    if not any(user in ('%s/token:%s' % (a['user'], a['api_key']), '%s:%s' % (a['user'], a['password'])) for a in data['accounts']):
        return reply(401, {'error': "Couldn't authenticate you"})
    match = re.fullmatch(r'/api/v2/(organizations|users)', req.path)
    if req.method != 'GET' or not match:
        return None
    items, page, size = data[match.group(1)], int(req.arg('page', '1')), int(req.arg('per_page', '100'))
    more = page * size < len(items)
    return reply(200, {match.group(1): items[(page - 1) * size:page * size],
                       'next_page': req.url('%s?per_page=%d&page=%d' % (req.path, size, page + 1)) if more else None})


SERVICES = [
    (r'n4a\.quebble\.com', soldedex),
    (r'login\.microsoftonline\.com', microsoft_login),
    (r'api\.businesscentral\.dynamics\.com', business_central),
    (r'start\.exactonline\.(nl|be|de|co\.uk|com|es|fr)', exact_online),
    (r'[^.]+\.efficy\.com', efficy),
    (r'api\.filevine\.(io|ca)|[^.]+\.api\.filevineapp\.com', filevine),
    (r'[^.]+\.odoo\.com', odoo),
    (r'appcenter\.intuit\.com', intuit_authorize),
    (r'oauth\.platform\.intuit\.com', intuit_token),
    (r'(sandbox-)?quickbooks\.api\.intuit\.com', quickbooks),
    (r'[^.]+\.zendesk\.com', zendesk),
]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    tunnel_host = None
    tls = None

    def log_message(self, format, *args):
        if os.environ.get('STUB_LOG'):
            sys.stderr.write('stub %s: %s\n' % (self.tunnel_host or '-', format % args))

    def do_CONNECT(self):
        self.send_response(200, 'Connection established')
        self.end_headers()
        self.wfile.flush()
        self.tunnel_host = self.path.rsplit(':', 1)[0]
        self.connection = self.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb', -1)
        self.wfile = socketserver._SocketWriter(self.connection)
        self.close_connection = False

    def serve(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        target = self.path
        if target.startswith('http://') or target.startswith('https://'):
            parts = urllib.parse.urlsplit(target)
            host, target = parts.hostname, urllib.parse.urlunsplit(('', '', parts.path, parts.query, ''))
        else:
            host = self.tunnel_host or (self.headers.get('Host') or '').split(':')[0]
        req = Request(self.command, host.lower(), target, self.headers, body)
        try:
            service = next((s for pattern, s in SERVICES if re.fullmatch(pattern, req.host)), None)
            result = service(req) if service else None
            if result is None:
                result = reply(404, {'error': 'No stand-in for %s %s on %s' % (req.method, req.path, req.host)})
        except Exception as e:  # a broken stand-in answers 500 with its reason
            result = reply(500, {'error': '%s: %s' % (type(e).__name__, e)})
            self.log_message('%s', result[2].decode())
        status, content_type, payload, headers = result
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(payload)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(payload)

    do_GET = do_POST = serve


def main():
    cert, key, port_file = sys.argv[1:4]
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    Handler.tls = tls
    server = http.server.ThreadingHTTPServer(('127.0.0.1', 0), Handler)
    server.daemon_threads = True
    with open(port_file + '.tmp', 'w') as f:
        f.write(str(server.server_address[1]))
    os.replace(port_file + '.tmp', port_file)
    server.serve_forever()


if __name__ == '__main__':
    main()
