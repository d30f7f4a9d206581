#!/usr/bin/env python3
"""Stand-in for the two host programs the remote talks to, which are not rebuilt here:
the stage-lighting server (TCP 2145, one text command a line) and the media-playback server
(TCP 12679, commands ending in '|', timecode as UDP datagrams to the client's port 12679).
It listens on 127.0.0.1, answers from its own state (512 channel values, three devices, a
playlist), prints each command it receives, and sends each line typed on its standard input to
every light-server client, e.g. "UserNotification hello" or "DeviceListChanged".
"""
import signal
import socket
import socketserver
import sys
import threading
import time

HOST = "127.0.0.1"
LIGHT_PORT = 2145
MEDIA_PORT = 12679

# channel names, and the 0-based offsets of pan, tilt (and pan fine, tilt fine) in "pan"
DEVICES = [
    {"name": "MovingHead 250", "start": 30, "pan": "Fine 0 1 8 9",
     "channels": ["pan", "tilt", "color", "gobo", "shutter", "goborot", "dimmer", "speed",
                  "panfine", "tiltfine"],
     "items": {3: [(0, "white"), (32, "red"), (64, "blue"), (96, "green")]}},
    {"name": "Scanner 100", "start": 10, "pan": "Coarse 0 1",
     "channels": ["pan", "tilt", "color", "dimmer"], "items": {}},
    {"name": "PAR64 left", "start": 100, "pan": "No", "channels": ["Dimmer"], "items": {}},
]
MODULES = ["Devices"]

values = [0] * 513          # index 1..512
scenes = {}
light_clients = []
lock = threading.Lock()


def log(text):
    print(text, flush=True)


def device_info(device):
    lines = ["Name: " + device["name"], "Startadresse: %d" % device["start"],
             "pan: " + device["pan"], "Channels: %d" % len(device["channels"])]
    for i, name in enumerate(device["channels"], 1):
        lines.append("Channel%d: %s" % (i, name))
        for value, text in device["items"].get(i, []):
            lines.append("Channel%dItem: %d %s" % (i, value, text))
    return lines


def numbered(texts):
    return "".join("%d %s\n" % (i, t) for i, t in enumerate(texts, 1))


def command_possibilities(level, parent):
    if level == 1:
        return numbered(MODULES)
    if level == 2 and parent.isdigit() and 1 <= int(parent) <= len(MODULES):
        return numbered([d["name"] for d in DEVICES])
    if level == 3 and parent.isdigit() and 1 <= int(parent) <= len(DEVICES):
        return numbered(DEVICES[int(parent) - 1]["channels"])
    return ""


class CommandHandler(socketserver.BaseRequestHandler):
    """Reads the client's commands, each ending in DELIMITER, and hands each to command()."""
    DELIMITER = b"\n"

    def handle(self):
        data = b""
        while True:
            chunk = self.request.recv(4096)
            if not chunk:
                return
            data += chunk
            while self.DELIMITER in data:
                line, data = data.split(self.DELIMITER, 1)
                self.command(line.decode("latin-1").rstrip("\r"))


class LightHandler(CommandHandler):
    def setup(self):
        self.notify = None          # (first, last) channel while notifications are on
        with lock:
            light_clients.append(self)
        log("light: client %s:%d" % self.client_address)

    def finish(self):
        with lock:
            light_clients.remove(self)

    def send(self, text):
        try:
            self.request.sendall(text.encode("latin-1"))
        except OSError:
            pass

    def command(self, line):
        log("light < " + line)
        parts = line.split(" ")
        cmd, args = parts[0], parts[1:]
        try:
            if cmd == "GetAllDevices":
                self.send(numbered([d["name"] for d in DEVICES]) + ".\n")
            elif cmd == "GetDeviceInfo":
                self.send("".join(l + "\n" for l in device_info(DEVICES[int(args[0]) - 1])))
            elif cmd == "StartChannelNotification":
                self.notify = (int(args[0]), int(args[1]))
            elif cmd == "StopChannelNotification":
                self.notify = None
            elif cmd == "GC":
                self.send("CV %d %d\n" % (int(args[0]), values[int(args[0])]))
            elif cmd == "SC":
                set_channel(int(args[0]), int(args[1]))
            elif cmd == "GetCommandPossibilities":
                answer = command_possibilities(int(args[0]), args[1] if len(args) > 1 else "")
                if answer:
                    self.send(answer)
            elif cmd == "CommandLineCommand":
                self.send("OK " + " ".join(args) + "\n")
            elif cmd == "SaveScene":
                scenes[args[0]] = dict((int(c), int(v)) for c, v in zip(args[1::2], args[2::2]))
                log("light: scene %s = %s" % (args[0], scenes[args[0]]))
            elif cmd in ("RunCommand", "CommandBoxCommand"):
                pass
            else:
                self.send(line + "\n")
        except (IndexError, ValueError):
            self.send(line + "\n")


def set_channel(channel, value):
    if not 1 <= channel <= 512 or not 0 <= value <= 255:
        return
    values[channel] = value
    with lock:
        clients = list(light_clients)
    for c in clients:
        if c.notify and c.notify[0] <= channel <= c.notify[1]:
            c.send("CVC %d %d\n" % (channel, value))


class Media:
    """Playlist, servers and the playing position of the media server."""

    def __init__(self):
        self.servers = ["Beamer 1", "Beamer 2"]
        self.playlist = [("Beamer 1", "intro.avi", 95), ("Beamer 2", "show.mpg", 240),
                         ("Beamer 1", "outro.avi", 60)]
        self.current = 0
        self.seconds = 0.0
        self.started = None          # time.time() while playing
        self.volume = 255
        self.visible = True
        self.tc_server = 1

    def length(self):
        return self.playlist[self.current][2] if self.playlist else 1

    def now(self):
        s = self.seconds + (time.time() - self.started if self.started else 0)
        if s >= self.length():
            self.seconds, self.started, s = self.length(), None, self.length()
        return s

    def load(self, index):
        if 0 <= index < len(self.playlist):
            self.current, self.seconds = index, 0.0
            if self.started:
                self.started = time.time()

    def timecode(self):
        s = self.now()
        return "%d,%d|%d|" % (int(s), int((s % 1) * 25), int(s * 10000 / self.length()))


media = Media()


class MediaHandler(CommandHandler):
    DELIMITER = b"|"

    def setup(self):
        self.rate = 0
        log("media: client %s:%d" % self.client_address)

    def finish(self):
        self.rate = 0

    def command(self, line):
        log("media < " + line)
        parts = line.split(" ")
        cmd, arg = parts[0], parts[1] if len(parts) > 1 else ""
        m = media
        try:
            if cmd == "getlist":
                self.request.sendall("".join("listinfo %d>%s>%s|" % (i, s, f) for i, (s, f, _)
                                             in enumerate(m.playlist, 1)).encode("latin-1"))
            elif cmd == "getsvlist":
                self.request.sendall("".join("svlistinfo %d>%s|" % (i, s) for i, s
                                             in enumerate(m.servers, 1)).encode("latin-1"))
            elif cmd == "play" and m.started is None:
                m.seconds, m.started = m.now(), time.time()
            elif cmd == "stop":
                m.seconds, m.started = m.now(), None
            elif cmd == "seek":
                m.seconds = int(arg) * m.length() / 10000.0
                if m.started:
                    m.started = time.time()
            elif cmd == "load":
                m.load(int(arg) - 1)
            elif cmd == "next":
                m.load(m.current + 1)
            elif cmd == "prev":
                m.load(m.current - 1)
            elif cmd == "clr":
                m.playlist, m.current, m.seconds, m.started = [], 0, 0.0, None
            elif cmd == "vol":
                m.volume = int(arg)
            elif cmd in ("show", "hide"):
                m.visible = cmd == "show"
            elif cmd == "tcsel":
                m.tc_server = int(arg)
            elif cmd == "tcenable":
                running, self.rate = self.rate > 0, int(arg)
                if self.rate > 0 and not running:
                    threading.Thread(target=self.send_timecode, daemon=True).start()
            log("media: %s, %s %.1f s of %d, vol %d, %s, timecode from server %d" % (
                m.playlist[m.current][1] if m.playlist else "-", "playing" if m.started else
                "stopped", m.now(), m.length(), m.volume, "shown" if m.visible else "hidden",
                m.tc_server))
        except ValueError:
            pass

    def send_timecode(self):
        udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        target = (self.client_address[0], MEDIA_PORT)
        while self.rate > 0:
            udp.sendto(media.timecode().encode("latin-1"), target)
            time.sleep(1.0 / self.rate)
        udp.close()


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    for port, handler in ((LIGHT_PORT, LightHandler), (MEDIA_PORT, MediaHandler)):
        threading.Thread(target=Server((HOST, port), handler).serve_forever, daemon=True).start()
    log("light server on %s:%d, media server on %s:%d" % (HOST, LIGHT_PORT, HOST, MEDIA_PORT))
    signal.signal(signal.SIGTTIN, signal.SIG_IGN)   # started with &: no typed lines, keep serving
    try:
        for line in sys.stdin:
            with lock:
                clients = list(light_clients)
            for c in clients:
                c.send(line.rstrip("\n") + "\n")
    except OSError:
        pass
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
