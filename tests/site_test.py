"""Starts the site with start.sh on a SQLite database of its own, drives it over HTTP with a
cookie jar as a browser would, stops it and prints 'N passed, N failed'."""
import http.cookiejar, json, os, re, sqlite3, subprocess, sys, tempfile, time, urllib.error, urllib.parse, urllib.request

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
SITE = 'http://127.0.0.1:8080/'
PASSWORD = 'se;cret'  # a ';' must stay in the password, not split the connection string
ROWS = [{'id': 1, 'title': '你好，世界', 'score': 1.5}, {'id': 2, 'title': None, 'score': 7.0}]
results = []

def check(name, got, want):
    results.append(got == want)
    print('%s: %s' % ('ok' if got == want else 'FAIL', name) + ('' if got == want else '\n  got  %r\n  want %r' % (got, want)))

def ajax(browser, **query):
    try:
        with browser.open(SITE + 'ajax/php.aspx?' + urllib.parse.urlencode(query), timeout=120) as answer:
            return answer.read().decode('utf-8')
    except urllib.error.HTTPError as error:
        return 'HTTP %d' % error.code

def main(data):
    db = sqlite3.connect(os.path.join(data, 'blog.db'))
    db.execute('create table posts (id integer, title text, score real)')
    db.executemany('insert into posts values (:id, :title, :score)', ROWS)
    db.execute('create table tags (name text)')
    db.commit()
    browser = urllib.request.build_opener(urllib.request.HTTPCookieProcessor(http.cookiejar.CookieJar()))
    deadline = time.time() + 600
    while True:
        try:
            with browser.open(SITE + '_Default.aspx', timeout=120) as answer:
                status, page = answer.status, answer.read().decode('utf-8')
            break
        except OSError:
            if time.time() > deadline or site.poll() is not None:
                raise
            time.sleep(2)
    check('_Default.aspx opens with form1', (status, 'id="form1"' in page), (200, True))
    check('getcombobox before testconn', ajax(browser, param='getcombobox'), '{"Msg":"数据库连接未保存！"}')
    check('gridcolumn and griddata before testconn', [ajax(browser, param='gridcolumn', tablename='posts'), ajax(browser, param='griddata')],
          ['{"Msg":"数据库连接未保存！"}'] * 2)
    check('gridcolumn with no table name', ajax(browser, param='gridcolumn', tablename=''), '{"Msg":"数据表名称不能够为空！"}')
    login = dict(param='testconn', datasource='127.0.0.1', database='blog', userid='sa')
    check('testconn with a wrong password', ajax(browser, password='wrong', **login), '{"Msg":"很遗憾，数据库连接失败了！come on！"}')
    check('testconn with the right login', ajax(browser, password=PASSWORD, **login), '{"Msg":"恭喜你，数据库连接成功！"}')
    check('getcombobox lists the tables', json.loads(ajax(browser, param='getcombobox')), [{'TableName': 'posts'}, {'TableName': 'tags'}])
    check('gridcolumn gives the column names', json.loads(ajax(browser, param='gridcolumn', tablename='posts')),
          [{'id': 'id'}, {'title': 'title'}, {'score': 'score'}])
    grid = re.fullmatch(r'\{totalPorperty:(\d+),result:(.*)\}', ajax(browser, param='griddata'))
    check('griddata gives the rows', grid and (int(grid.group(1)), json.loads(grid.group(2))), (2, ROWS))

with tempfile.TemporaryDirectory() as data:
    site = subprocess.Popen(['bash', os.path.join(ROOT, 'start.sh')], env=dict(os.environ, DATA_DIR=data, SQL_PASSWORD=PASSWORD))
    try:
        main(data)
    finally:
        site.terminate()
        site.wait()
print('%d passed, %d failed' % (results.count(True), results.count(False)))
sys.exit(0 if results and all(results) else 1)
