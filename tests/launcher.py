#!/usr/bin/env python3
"""Runs the built SolroRix.exe as a player does, on the display that xvfb-run gives, against the stand-in site and client:
the folder chosen at start, the update, recovery from a journal, Play and Settings, closing refused while updating,
the status line unknown and then online at the next minute. Mono names each control's X window by its text."""
import ctypes, os, re, shutil, signal, socket, subprocess, sys, tempfile, time

repo = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
tmp = tempfile.mkdtemp()
client, site = os.path.join(tmp, 'client'), os.path.join(tmp, 'site')
shutil.copytree(os.path.join(repo, 'stubs', 'client'), client)
shutil.copytree(os.path.join(repo, 'stubs', 'site'), site, ignore=shutil.ignore_patterns('patcher'))
subprocess.run([repo + '/stubs/publish', '1', site + '/patcher', repo + '/stubs/client/Ragnarok.exe', repo + '/stubs/update/solrorix.grf'], check=True)
shutil.copy(os.path.join(repo, 'src', 'bin', 'Release', 'net48', 'SolroRix.exe'), tmp)
with socket.socket() as s:
    s.bind(('127.0.0.1', 0)); port = s.getsockname()[1]
env = dict(os.environ, HOME=tmp, SOLRORIX_SITE='http://127.0.0.1:%d/' % port)
X = ctypes.CDLL('libX11.so.6'); X.XOpenDisplay.restype = ctypes.c_void_p; X.XInternAtom.restype = ctypes.c_ulong

def xdo(*args): return subprocess.run(['xdotool'] + list(args), capture_output=True, text=True).stdout.split()
def window(pattern, timeout=30):
    end = time.time() + timeout
    while time.time() < end:
        for w in xdo('search', '--name', '.'):
            if re.search(pattern, subprocess.run(['xdotool', 'getwindowname', w], capture_output=True, text=True).stdout.strip()): return w
        time.sleep(0.5)
    raise AssertionError('no window ' + pattern)
def click(w, x=5, y=5): xdo('mousemove', '--window', w, str(x), str(y), 'click', '1'); time.sleep(0.5)
def close():  # what a window manager sends for the close button
    d = ctypes.c_void_p(X.XOpenDisplay(None)); w = int(window('^SolroRix . Обновления$'))
    event = (ctypes.c_long * 24)(33, 0, 0, 0, w, X.XInternAtom(d, b'WM_PROTOCOLS', 0), 32, X.XInternAtom(d, b'WM_DELETE_WINDOW', 0))
    X.XSendEvent(d, ctypes.c_ulong(w), 0, ctypes.c_long(0), event); X.XCloseDisplay(d)
def read(name):
    with open(os.path.join(client, name), 'rb') as f: return f.read()

launcher = subprocess.Popen(['mono', os.path.join(tmp, 'SolroRix.exe')], env=env)
server = None
try:
    window('^Статус неизвестен · нет связи с сайтом$')
    dialog = window('^Browse For Folder$')  # Ragnarok.exe is not beside the launcher
    server = subprocess.Popen([sys.executable, '-m', 'http.server', '--bind', '127.0.0.1', '--directory', site, str(port)], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    click(dialog, 100, 87); xdo('key', 'Right'); click(dialog, 111, 103); click(window('^OK$'))  # Personal > client
    window('^Клиент обновлён · версия 1$')
    assert read('DATA.INI').split() == [b'[Data]', b'0=solrorix.grf', b'1=data.grf'] and read('.solrorix-version') == b'1'
    assert read('solrorix.grf') == open(repo + '/stubs/update/solrorix.grf', 'rb').read()
    click(window('^Играть$')); click(window('^Настройки$')); time.sleep(2)
    assert read('starts.log').decode().count(' in ' + client + '\n') == 2 and b'Ragnarok.exe' in read('starts.log') and b'opensetup.exe' in read('starts.log')

    with open(os.path.join(client, '.solrorix-update.json'), 'w') as f: f.write('{"backup":"backup-1","existing":[],"files":["solrorix-partial.grf"]}')
    with open(os.path.join(client, 'solrorix-partial.grf'), 'w') as f: f.write('partial')
    server.send_signal(signal.SIGSTOP)
    click(window('^Проверить обновления$')); close()
    window('^Дождитесь завершения обновления.$'); assert launcher.poll() is None
    server.send_signal(signal.SIGCONT)
    window('^Клиент обновлён · версия 1$')
    assert not os.path.exists(os.path.join(client, 'solrorix-partial.grf')) and not os.path.exists(os.path.join(client, '.solrorix-update.json'))

    window('^Сервер онлайн   •   Игроков: 42   •   ', 70)
    close(); assert launcher.wait(10) == 0
    print('PASS: launcher window, folder chosen at start, update installed, journal recovered, Play and Settings started, closing refused while updating, status unknown then online.')
finally:
    for p in (launcher, server):
        if p and p.poll() is None: p.send_signal(signal.SIGCONT); p.kill()
    shutil.rmtree(tmp)
