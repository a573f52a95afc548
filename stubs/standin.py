#!/usr/bin/env python3
"""Stand-in for the program's outside servers, on 127.0.0.1 only (Python 3 standard library).

Not the real services: a small local replacement so the program runs and is tested here.
- GET  /wetax_version.json            the version manifest (the --manifest file, read at each request; 404 if missing)
- the tax site, built from WetaxBot's own selectors and the filings in --filings:
  /login.do (form; its submit starts a session cookie), / (after login),
  /etr/lit/b0703/B070302M01.do (신고일자 조회, table#tblMain, 10 rows a page, 출력 tooltip, 분납 신고),
  /report.do (the report window: 저장 → export dialog → Adobe PDF), /report.pdf (the PDF, as an attachment)
- POST /bot<token>/sendDocument       the Telegram Bot API's sendDocument; keeps each document in --inbox

Run: python3 stubs/standin.py [--port 8765] [--manifest F] [--filings F] [--inbox DIR] [--token T]
"""
import argparse, csv, email.parser, email.policy, html, json, os, secrets, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

HERE = os.path.dirname(os.path.abspath(__file__))
LIST_PATH = '/etr/lit/b0703/B070302M01.do'
PAGE_SIZE = 10
SESSIONS = set()
ARGS = None

PAGE = '''<!DOCTYPE html><html><head><meta charset="utf-8"><title>{title}</title><style>
body{{font-family:sans-serif;font-size:14px;margin:12px}} table{{border-collapse:collapse}}
td,th{{border:1px solid #bbb;padding:3px 10px}} .ico-report{{display:inline-block;width:16px;height:16px;background:#1565c0}}
.tooltipster-base{{position:absolute;background:#fff;border:1px solid #1565c0;padding:6px}}
.button{{display:inline-block;padding:2px 8px;margin:2px;background:#1a237e;color:#fff;text-decoration:none}}
.paging a{{margin:0 6px}} #exportdlg{{border:1px solid #666;padding:10px;margin-top:10px}}
</style></head><body>{body}</body></html>'''

LIST_SCRIPT = '''<script>
function openReport(id, pay) {
  window.open('/report.do?id=' + id + '&pay=' + pay, 'oz' + id + pay + Date.now(), 'width=900,height=700');
  closePopup();
}
function closePopup() { document.getElementById('popup').style.display = 'none'; }
function showPopup(a, id, napbu, ev) {
  ev.stopPropagation();
  var p = document.getElementById('popup');
  var html = '<a href="#" class="button small navy" onclick="openReport(\\'' + id + '\\',\\'N\\');return false;">신고서</a>';
  if (napbu) html += '<a href="#" class="button small navy" onclick="openReport(\\'' + id + '\\',\\'Y\\');return false;">납부서</a>';
  p.innerHTML = html;
  var r = a.getBoundingClientRect();
  p.style.top = (r.top + window.scrollY) + 'px';
  p.style.left = (r.left + window.scrollX - 190) + 'px';
  p.style.display = 'block';
}
document.addEventListener('click', function (e) {
  if (!document.getElementById('popup').contains(e.target)) closePopup();
});
</script>'''


def load_filings():
    with open(ARGS.filings, encoding='utf-8') as f:
        return list(csv.DictReader(f))


def make_pdf(lines):
    """A one-page PDF whose lines are drawn in Adobe's Korean CID font (UTF-16 codes, hex strings)."""
    text = ''.join('BT /F1 14 Tf 60 %d Td <%s> Tj ET\n' % (760 - 28 * i, line.encode('utf-16-be').hex().upper())
                   for i, line in enumerate(lines))
    objs = [
        '<< /Type /Catalog /Pages 2 0 R >>',
        '<< /Type /Pages /Kids [3 0 R] /Count 1 >>',
        '<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 6 0 R >>',
        '<< /Type /Font /Subtype /Type0 /BaseFont /HYGoThic-Medium /Encoding /UniKS-UCS2-H /DescendantFonts [5 0 R] >>',
        '<< /Type /Font /Subtype /CIDFontType0 /BaseFont /HYGoThic-Medium '
        '/CIDSystemInfo << /Registry (Adobe) /Ordering (Korea1) /Supplement 1 >> /FontDescriptor 7 0 R >>',
        '<< /Length %d >>\nstream\n%sendstream' % (len(text), text),
        '<< /Type /FontDescriptor /FontName /HYGoThic-Medium /Flags 4 /FontBBox [0 -148 1001 880] '
        '/ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 50 >>',
    ]
    out, offsets = '%PDF-1.4\n', []
    for n, body in enumerate(objs, 1):
        offsets.append(len(out))
        out += '%d 0 obj\n%s\nendobj\n' % (n, body)
    xref = len(out)
    out += 'xref\n0 %d\n0000000000 65535 f \n' % (len(objs) + 1)
    out += ''.join('%010d 00000 n \n' % o for o in offsets)
    out += 'trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%d\n%%%%EOF\n' % (len(objs) + 1, xref)
    return out.encode('latin-1')


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def send(self, code, body, ctype='text/html; charset=utf-8', headers=()):
        data = body if isinstance(body, bytes) else body.encode('utf-8')
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def page(self, title, body, headers=()):
        self.send(200, PAGE.format(title=title, body=body), headers=headers)

    def redirect(self, where, headers=()):
        self.send(302, '', headers=[('Location', where), *headers])

    def logged_in(self):
        cookies = dict(c.strip().split('=', 1) for c in self.headers.get('Cookie', '').split(';') if '=' in c)
        return cookies.get('WSESSION') in SESSIONS

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == '/wetax_version.json':
            if not os.path.isfile(ARGS.manifest):
                return self.send(404, 'no manifest', 'text/plain')
            with open(ARGS.manifest, 'rb') as f:
                return self.send(200, f.read(), 'application/json')
        if url.path == '/login.do':
            return self.page('로그인', '<h2>위택스 로그인 (stand-in)</h2><form method="post" action="/login.do">'
                             '<input name="userId" id="userId" placeholder="아이디"> '
                             '<input name="userPw" id="userPw" type="password" placeholder="비밀번호"> '
                             '<button type="submit" id="btnLogin">로그인</button></form>')
        if url.path == '/':
            return self.page('위택스', '<h2>로그인되었습니다.</h2>' if self.logged_in()
                             else '<a href="/login.do">로그인</a>')
        if url.path == LIST_PATH:
            return self.list_page(q) if self.logged_in() else self.redirect('/login.do')
        if url.path in ('/report.do', '/report.pdf'):
            filing = next((f for f in load_filings() if f['id'] == q.get('id')), None)
            if filing is None:
                return self.send(404, 'no filing', 'text/plain')
            doc = '납부서' if q.get('pay') == 'Y' else '신고서'
            return self.report(filing, doc, q) if url.path == '/report.do' else self.send(
                200, make_pdf([doc, '성명: ' + filing['name'], '신고일자: ' + filing['date'],
                               '세액: {:,}원'.format(int(filing['tax'])), '관리번호: ' + filing['id']]),
                'application/pdf',
                [('Content-Disposition', 'attachment; filename="wetax_%s_%s.pdf"' % (filing['id'], q.get('pay')))])
        self.send(404, 'not found', 'text/plain')

    def list_page(self, q):
        start, end = q.get('from', ''), q.get('to', '')
        key = lambda d: d.replace('-', '')
        rows = [f for f in load_filings()
                if (not start or key(f['date']) >= key(start)) and (not end or key(f['date']) <= key(end))]
        pages = max(1, (len(rows) + PAGE_SIZE - 1) // PAGE_SIZE)
        page = min(max(1, int(q.get('page', '1') or 1)), pages)
        trs = []
        for n, f in enumerate(rows[(page - 1) * PAGE_SIZE:page * PAGE_SIZE], (page - 1) * PAGE_SIZE + 1):
            if f['print'] != 'Y':
                out = '-'
            else:
                click = ("openReport('%s','N')" % f['id'] if f['direct'] == 'Y'
                         else "showPopup(this,'%s',%s,event)" % (f['id'], 'true' if f['napbu'] == 'Y' else 'false'))
                out = '<a href="javascript:void(0)" class="grid tooltipstered" onclick="%s"><i class="ico-report"></i></a>' % click
            trs.append('<tr><td>%d</td><td>%s</td><td>%s</td><td>%s</td><td>%s</td></tr>'
                       % (n, html.escape(f['name']), f['date'], '{:,}'.format(int(f['tax'])), out))
        links = ' '.join('<a href="%s?%s">%d</a>' % (LIST_PATH, urlencode({'from': start, 'to': end, 'page': p}), p)
                         for p in range(1, pages + 1))
        body = ('<h2>양도소득분 신고내역</h2><form method="get" action="%s">신고일자 '
                '<input name="from" id="from" value="%s"> ~ <input name="to" id="to" value="%s"> '
                '<button type="submit" id="btnSearch">조회</button></form>'
                '<p>검색결과 %d건 '
                '<button type="button" onclick="document.getElementById(\'bunnapMsg\').textContent=\'분납 신고 화면입니다.\'">'
                '분납 신고</button> <span id="bunnapMsg"></span></p>'
                '<table id="tblMain"><thead><tr><th>번호</th><th>성명</th><th>신고일자</th><th>세액</th><th>출력</th></tr></thead>'
                '<tbody>%s</tbody></table><div class="paging">%s</div>'
                '<div id="popup" class="tooltipster-base" style="display:none"></div>%s'
                % (LIST_PATH, html.escape(start), html.escape(end), len(rows), ''.join(trs), links, LIST_SCRIPT))
        self.page('양도소득분 신고내역', body)

    def report(self, filing, doc, q):
        pdf = '/report.pdf?' + urlencode({'id': filing['id'], 'pay': q.get('pay', 'N')})
        self.page('OZ Report Viewer - ' + doc, (
            '<div id="toolbar"><button type="button" title="저장" '
            'onclick="document.getElementById(\'exportdlg\').style.display=\'block\'">저장</button></div>'
            '<h3>%s</h3><p>성명: %s / 신고일자: %s / 세액: %s원</p>'
            '<div id="exportdlg" style="display:none">파일 형식 <select id="oztab_exportdlg_filetype">'
            '<option>Adobe PDF</option></select> '
            '<button type="button" class="ui-button confirmButtonClass" onclick="exportReport()">확인</button> '
            '<button type="button" onclick="document.getElementById(\'exportdlg\').style.display=\'none\'">취소</button></div>'
            '<script>function exportReport() {'
            ' var s = document.getElementById("oztab_exportdlg_filetype");'
            ' document.getElementById("exportdlg").style.display = "none";'
            ' if (s.options[s.selectedIndex].text == "Adobe PDF") location.href = "%s"; }</script>'
            % (doc, html.escape(filing['name']), filing['date'], '{:,}'.format(int(filing['tax'])), pdf)))

    def do_POST(self):
        url = urlparse(self.path)
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        if url.path == '/login.do':
            sid = secrets.token_hex(8)
            SESSIONS.add(sid)
            return self.redirect('/', [('Set-Cookie', 'WSESSION=%s; Path=/' % sid)])
        if url.path.startswith('/bot') and url.path.endswith('/sendDocument'):
            return self.send_document(url.path[4:-len('/sendDocument')], body)
        self.send(404, 'not found', 'text/plain')

    def send_document(self, token, body):
        answer = lambda code, obj: self.send(code, json.dumps(obj, ensure_ascii=False), 'application/json')
        if token != ARGS.token:
            return answer(401, {'ok': False, 'error_code': 401, 'description': 'Unauthorized'})
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b'Content-Type: ' + self.headers.get('Content-Type', '').encode() + b'\r\n\r\n' + body)
        fields, document = {}, None
        for part in msg.iter_parts() if msg.is_multipart() else []:
            name = part.get_param('name', header='content-disposition')
            if part.get_filename():
                document = (part.get_filename(), part.get_payload(decode=True))
            else:
                fields[name] = part.get_content().strip()
        if not fields.get('chat_id'):
            return answer(400, {'ok': False, 'error_code': 400, 'description': 'Bad Request: chat not found'})
        if document is None:
            return answer(400, {'ok': False, 'error_code': 400, 'description': 'Bad Request: there is no document in the request'})
        os.makedirs(ARGS.inbox, exist_ok=True)
        saved = os.path.join(ARGS.inbox, '%d_%s' % (time.time_ns(), os.path.basename(document[0])))
        with open(saved, 'wb') as f:
            f.write(document[1])
        answer(200, {'ok': True, 'result': {'message_id': len(os.listdir(ARGS.inbox)), 'chat': {'id': fields['chat_id']},
                                            'caption': fields.get('caption', ''), 'document': {'file_name': document[0]}}})


if __name__ == '__main__':
    p = argparse.ArgumentParser()
    p.add_argument('--port', type=int, default=8765)
    p.add_argument('--manifest', default=os.path.join(HERE, 'wetax_version.json'))
    p.add_argument('--filings', default=os.path.join(HERE, 'filings.csv'))
    p.add_argument('--inbox', default=os.path.join(HERE, 'inbox'))
    p.add_argument('--token', default='stub-token')
    ARGS = p.parse_args()
    server = ThreadingHTTPServer(('127.0.0.1', ARGS.port), Handler)
    print('stand-in listening on http://127.0.0.1:%d' % ARGS.port, flush=True)
    server.serve_forever()
