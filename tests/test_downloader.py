import os, re, shutil, subprocess
from pathlib import Path
from conftest import ENTER_PROMPT, EXIT_PROMPT, HASH, STUBS, make_cdn, spawn, finish, run, write

# the subfolder that the program installs into, as Program.cs names it
GAME_FOLDER = re.search(r'"([^"]+ 5\.4\.8)"', Path(STUBS, "..", "src", "Program.cs").read_text()).group(1)
DEFAULT_MANIFEST = "wow-18414-A2AAAC6E7BB66AF6FB26EB05A6792871.mfil"


def existing_game(folder):
    write(folder / "Wow.exe", b"")
    return folder


def test_a_key_other_than_enter_aborts(tmp_path):
    folder = tmp_path / "empty"
    folder.mkdir()
    out, code = run(folder, key="n")
    assert "Game location: %s\n%s\nDownload aborted.\n%s" % (folder, ENTER_PROMPT, EXIT_PROMPT) in out
    assert code == 0
    assert os.listdir(folder) == []


def test_fresh_install_gets_the_client_and_the_locale_archives(tmp_path, stand_in):
    cdn = Path(STUBS, "cdn", "direct")
    out, code = run(tmp_path, stand_in())
    assert (tmp_path / "Wow.exe").read_bytes() == b""
    assert (tmp_path / "WTF" / "Config.wtf").read_bytes() == b'SET locale "enUS"\n\nSET realmlist "login.game-realm.example"\n'
    for name in ["Data/misc.MPQ", "Data/model.MPQ", "Data/enUS/locale-enUS.MPQ"]:
        assert (tmp_path / name).read_bytes() == (cdn / name).read_bytes()
    assert not os.path.exists(tmp_path / "Data" / "deDE")
    assert not os.path.exists(tmp_path / "Data" / "world.MPQ")
    assert "All done!" in out and code == 0


def test_unfit_folder_gets_a_game_subfolder(tmp_path, stand_in):
    busy = tmp_path / "busy"
    write(busy / "notes.txt", b"mine")
    out, _ = run(busy, stand_in())
    assert "Game location: %s\n" % (busy / GAME_FOLDER) in out
    assert os.path.exists(busy / GAME_FOLDER / "Wow.exe") and not os.path.exists(busy / "Wow.exe")
    for name in ["Temp", "Downloads"]:
        (tmp_path / name).mkdir()
        out, _ = run(tmp_path / name, key="n")
        assert "Game location: %s\n" % (tmp_path / name / GAME_FOLDER) in out


def test_client_archive_failure_stops_before_the_patch_server(tmp_path, stand_in):
    server = stand_in(make_cdn(tmp_path / "cdn", {"Data/misc.MPQ": b"misc"}), tmp_path / "no client")
    (tmp_path / "game").mkdir()
    out, code = run(tmp_path / "game", server)
    assert "It was not possible to fully download" in out and "www.client-files.example" in out
    assert "Error reason: " in out
    assert "Downloading CDN records" not in out
    assert code == 0


def test_existing_game_is_found_and_its_version_checked(tmp_path, stand_in):
    out, _ = run(existing_game(tmp_path / "here"), key="n")
    assert "Game location: %s\n" % (tmp_path / "here") in out and "Downloading the client" not in out
    write(tmp_path / "below" / GAME_FOLDER / "Wow-64.exe", b"")
    out, _ = run(tmp_path / "below", key="n")
    assert "Game location: %s\n" % (tmp_path / "below" / GAME_FOLDER) in out
    old = tmp_path / "old"
    write(tmp_path / "version.cs", b'[assembly: System.Reflection.AssemblyFileVersion("5.4.7.0")]')
    old.mkdir()
    subprocess.run(["mcs", "-target:library", "-out:%s" % (old / "Wow.exe"), str(tmp_path / "version.cs")], check=True)
    out, _ = run(old, stand_in())
    assert "version 5.4.7 detected, but this downloader is for 5.4.8!" in out
    assert ENTER_PROMPT not in out and os.listdir(old) == ["Wow.exe"]


def test_running_game_stops_the_downloader(tmp_path, stand_in):
    server = stand_in()
    (tmp_path / "game").mkdir()
    shutil.copy("/bin/sleep", tmp_path / "game" / "Wow.exe")
    game = subprocess.Popen([str(tmp_path / "game" / "Wow.exe"), "60"])
    try:
        out, _ = run(tmp_path / "game", server)
    finally:
        game.kill()
    assert re.search(r"You have to close \S+ \(PID %d\) before running the downloader!" % game.pid, out)
    assert not os.path.exists(tmp_path / "game" / "Data")


def test_locale_and_realmlist_come_from_config_wtf(tmp_path, stand_in):
    archives = {"Data/misc.MPQ": b"misc", "Data/enUS/locale-enUS.MPQ": b"en", "Data/deDE/locale-deDE.MPQ": b"de"}
    server = stand_in(make_cdn(tmp_path / "cdn", archives))
    game = existing_game(tmp_path / "game")
    write(game / "WTF" / "Config.wtf", b'SET locale "deDE"\n')
    run(game, server)
    run(game, server)
    assert (game / "Data" / "deDE" / "locale-deDE.MPQ").read_bytes() == b"de"
    assert not os.path.exists(game / "Data" / "enUS")
    assert (game / "WTF" / "Config.wtf").read_bytes() == b'SET locale "deDE"\n\nSET realmlist "login.game-realm.example"\n'
    other = existing_game(tmp_path / "other")
    write(other / "WTF" / "Config.wtf", b'SET realmlist "login2.legacy-realm.example"\n')
    run(other, server)
    assert (other / "WTF" / "Config.wtf").read_bytes() == b'SET realmlist "login2.legacy-realm.example"\n'


def test_https_retry_asks_for_the_cdn_config_on_the_https_port(tmp_path, stand_in):
    server = stand_in(make_cdn(tmp_path / "cdn", {"Data/misc.MPQ": b"misc"}), fail_http_patch=True)
    out, _ = run(existing_game(tmp_path / "game"), server, args=["--debug"])
    assert out.count("Cannot contact the patch server") == 1
    assert "Creating request to https://cdn.game-realm.example/cdns.xml\n" in out and ":80" not in out
    assert "Creating request to http://cdn.game-realm.example/cdn.direct/wow-18500-%s.mfil\n" % HASH in out
    assert (tmp_path / "game" / "Data" / "misc.MPQ").read_bytes() == b"misc"


def test_patch_server_down_keeps_the_default_manifest_and_cdn(tmp_path, stand_in):
    cdn = make_cdn(tmp_path / "cdn", {"Data/misc.MPQ": b"misc"}, base="18414.direct")
    os.rename(cdn / "18414.direct" / ("wow-18500-%s.mfil" % HASH), cdn / "18414.direct" / DEFAULT_MANIFEST)
    out, _ = run(existing_game(tmp_path / "game"), stand_in(cdn, fail_patch=True))
    assert out.count("Cannot contact the patch server") == 2
    assert "Cannot download the manifest" not in out
    assert (tmp_path / "game" / "Data" / "misc.MPQ").read_bytes() == b"misc"


def test_built_in_manifest_when_the_cdn_lacks_one(tmp_path, stand_in):
    cdn = make_cdn(tmp_path / "cdn", {"Data/misc.MPQ": b"misc"})
    os.renames(cdn / "cdn.direct" / ("wow-18500-%s.mfil" % HASH), cdn / "elsewhere" / ("wow-18500-%s.mfil" % HASH))
    out, _ = run(existing_game(tmp_path / "game"), stand_in(cdn))
    assert "Cannot download the manifest from the CDN" in out
    assert (tmp_path / "game" / "Data" / "misc.MPQ").read_bytes() == b"misc"
    assert [name for _, _, files in os.walk(tmp_path / "game" / "Data") for name in files] == ["misc.MPQ"]
    assert "All done!" in out


def test_archive_rules(tmp_path, stand_in):
    data = {name: os.urandom(size) for name, size in
            [("Data/partial.MPQ", 200000), ("Data/prealloc.MPQ", 307200), ("Data/larger.MPQ", 1000),
             ("Data/complete.MPQ", 100), ("Data/readonly.MPQ", 100), ("Data/notes.txt", 10),
             ("Data/nosize.MPQ", 10), ("Data/escape.MPQ", 10)]}
    entries = ["file=%s\n\tname=%s\n\tsize=%d\n" % (name, name, len(data[name])) for name in data]
    entries[-2] = "file=Data/nosize.MPQ\n\tname=Data/nosize.MPQ\n"
    entries[-1] = "file=Data/escape.MPQ\n\tname=../escape.MPQ\n\tsize=10\n"
    manifest = "file=Data/missing.MPQ\n\tname=Data/missing.MPQ\n\tsize=10\n" + "".join(entries)
    server = stand_in(make_cdn(tmp_path / "cdn", data, manifest))
    game = existing_game(tmp_path / "game")
    write(game / "Data" / "partial.MPQ", data["Data/partial.MPQ"][:50000])
    # preallocated: the archive's size, a map byte a 128 KiB sector, 24 bytes; 1 sector and 3 chunks of 16 KiB are in
    write(game / "Data" / "prealloc.MPQ", data["Data/prealloc.MPQ"][:180224] + bytes(307200 - 180224) + bytes([255, 7, 0]) + bytes(24))
    write(game / "Data" / "larger.MPQ", os.urandom(1500))
    write(game / "Data" / "complete.MPQ", data["Data/complete.MPQ"])
    write(game / "Data" / "readonly.MPQ", b"old")
    os.chmod(game / "Data" / "readonly.MPQ", 0o444)
    out, _ = run(game, server)
    for name in ["partial", "prealloc", "larger", "complete"]:
        assert (game / "Data" / (name + ".MPQ")).read_bytes() == data["Data/%s.MPQ" % name], name
    assert out.count("Continuing download at") == 2
    assert "unexpected size or format; redownloading" in out
    assert "The file is fully downloaded already, skipping." in out
    assert (game / "Data" / "readonly.MPQ").read_bytes() == b"old" and "read-only! Skipping" in out
    for path in [game / "Data" / "missing.MPQ", game / "Data" / "notes.txt", game / "Data" / "nosize.MPQ", tmp_path / "escape.MPQ"]:
        assert not os.path.exists(path)
    assert "All done!" in out


def test_lock_file_stops_the_run(tmp_path, stand_in):
    server = stand_in(make_cdn(tmp_path / "cdn", {"Data/misc.MPQ": b"misc", "Data/model.MPQ": b"model"}))
    game = existing_game(tmp_path / "game")
    write(game / "Data" / "misc.MPQ.lock", b"")
    out, _ = run(game, server)
    assert "The file is being used by the game!" in out
    assert not os.path.exists(game / "Data" / "misc.MPQ") and not os.path.exists(game / "Data" / "model.MPQ")


def test_ctrl_c_stops_and_the_next_run_continues(tmp_path, stand_in):
    data = os.urandom(32 << 20)
    server = stand_in(make_cdn(tmp_path / "cdn", {"Data/big.MPQ": data}))
    game = existing_game(tmp_path / "game")
    child = spawn(game, server)
    child.expect(ENTER_PROMPT)
    child.send("\r")
    child.expect(r"\d\.\d\d %")  # a part is written; the terminal is not read now, so the program soon waits on it
    child.sendintr()
    out, _ = finish(child)
    assert "Cancel key pressed! Launch the downloader again to continue downloading." in out
    assert EXIT_PROMPT not in out
    assert 0 < os.path.getsize(game / "Data" / "big.MPQ") < len(data)
    out, _ = run(game, server)
    assert "Continuing download at" in out
    assert (game / "Data" / "big.MPQ").read_bytes() == data


def test_debug_lines_only_with_debug(tmp_path, stand_in):
    server = stand_in(make_cdn(tmp_path / "cdn", {"Data/misc.MPQ": b"misc"}))
    out, _ = run(existing_game(tmp_path / "game"), server, args=["--debug"])
    assert "Creating request to http://cdn.game-realm.example/cdn.direct/Data/misc.MPQ\nResponse code: 200\n" in out
    os.remove(tmp_path / "game" / "Data" / "misc.MPQ")
    out, _ = run(tmp_path / "game", server)
    assert "Creating request to" not in out and "Response code:" not in out
