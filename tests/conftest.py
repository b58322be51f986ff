"""Runs the built downloader under mono in a pseudo-terminal, as a user runs it, with the stand-in from stubs/."""
import io, os, re, sys
import pexpect, pytest

STUBS = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "stubs")
sys.path.insert(0, STUBS)
import servers

ENTER_PROMPT = "Press Enter to begin downloading the game."
EXIT_PROMPT = "Press any key to exit the application."
HASH = "0123456789ABCDEF0123456789ABCDEF"


@pytest.fixture(scope="session", autouse=True)
def trusted():
    servers.trust()


@pytest.fixture
def stand_in():
    started = []

    def start(cdn=os.path.join(STUBS, "cdn"), client=os.path.join(STUBS, "client"), **options):
        started.append(servers.Servers(str(cdn), str(client), **options))
        return started[-1]
    yield start
    for server in started:
        server.shutdown()
        server.server_close()


def write(path, data):
    path.parent.mkdir(parents=True, exist_ok=True)
    path.write_bytes(data)


def make_cdn(root, archives, manifest=None, base="cdn.direct", build="18500"):
    """A CDN folder: a config naming base, the archives under it, and a manifest that lists them with their sizes."""
    for name, data in archives.items():
        write(root / base / name, data)
    write(root / "cdns.xml", b'<cdns><server id="twinwind" url="http://cdn.game-realm.example/%s/" /></cdns>' % base.encode())
    if manifest is None:
        manifest = "".join("file=%s\n\tname=%s\n\tsize=%d\n" % (name, name, len(data)) for name, data in archives.items())
    write(root / base / ("wow-%s-%s.mfil" % (build, HASH)), manifest.encode())
    return root


def spawn(folder, server=None, args=()):
    environment = {k: v for k, v in os.environ.items() if k != "DISPLAY"}
    environment["TERM"] = "xterm"
    if server:
        environment["http_proxy"] = server.proxy
    child = pexpect.spawn("mono", [servers.PROGRAM, *args], cwd=str(folder), env=environment, encoding="utf-8", timeout=120)
    child.logfile_read = io.StringIO()
    return child


def finish(child):
    """Answers the last prompt if the program shows it; returns what it printed and its exit code."""
    if child.expect([EXIT_PROMPT, pexpect.EOF]) == 0:
        child.send("x")
        child.expect(pexpect.EOF)
    child.close()
    return re.sub(r"\x1b\[[0-9;?]*[A-Za-z]|\x1b[=>]|\r", "", child.logfile_read.getvalue()), child.exitstatus


def run(folder, server=None, key="\r", args=()):
    """Runs the program in folder and answers its first prompt with key."""
    child = spawn(folder, server, args)
    child.send(key if child.expect([ENTER_PROMPT, EXIT_PROMPT]) == 0 else "x")
    return finish(child)
