#!/usr/bin/env python3
"""Stand-in for the ZENRATEC NAS device (its HTTP CGI interface and its UDP discovery reply).

Not the device's code: written from what the callers in this repository send and read.
Python 3 standard library only.

    python3 stubs/nas/nas.py --port N --model TS|ES [--host 127.0.0.1] [--discovery] [--lifetime SECONDS]

- HTTP on --host:--port (default 127.0.0.1). Every reply is XML with root QDocRoot.
- Login: user "admin", password "admin" (the console sends the password Base64-encoded).
  Any other pair is refused (authPassed 0, no authSid). Calls with an unknown sid get authPassed 0.
- --model TS: TS-453B, firmware 4.3.6, storage v2, not ZFS, one controller.
  --model ES: ES1686dc, firmware 2.2.0, two controllers (SCA, SCB).
- --discovery answers the register console's UDP query (port 8097) with a broadcast reply.
  It binds 0.0.0.0 and broadcasts: use it only inside a network namespace made for the run.
- The process ends by itself after --lifetime seconds (default 1800).

Adding a CGI: write a function (state, params) -> list of (tag, value) and register it with
@cgi(path, func) (func is the value of the request's func/subfunc parameter; "name/action"
when an action parameter picks another reply). Values are strings/numbers, or lists of
(tag, value) for nested elements; a tag may repeat; (tag, value, {attr: text}) adds attributes.
params["_body"] is the request body.
Each other .py file in this folder is a module of CGIs for one area: it does "import nas",
registers with @nas.cgi, and adds its part of the state with @nas.state_init; the helpers they
share (find, result, dev_id, disk) stand here.
"""
import argparse
import base64
import importlib
import os
import socket
import socketserver
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit
from xml.etree import ElementTree as ET

USERS = {"admin": "admin"}

MODELS = {
    "TS": {
        "displayModelName": "TS-453B", "internalModelName": "TS-X53B",
        "firmware": "4.3.6", "build": "20190919", "buildTime": "2019/09/19",
        "storage_v2": 1, "is_zfs": 0, "hostname": "NAS-TS", "pool": "1",
        "controllers": [{"id": "SCA", "serial": "Q18AI12345"}],
        # name, slot, manage port, IP type, online; the first interface carries the address we listen on
        "interfaces": [("eth0", 0, 1, "static", 1), ("eth1", 0, 1, "dhcp", 0)],
        "service_port": 443,
        "services": ["smb", "afp", "nfs", "ftp", "ssh", "dlna", "itunes"],  # the TS line's service binding list
    },
    "ES": {
        "displayModelName": "ES1686dc", "internalModelName": "ES1686",
        "firmware": "2.2.0", "build": "20180315", "buildTime": "2018/03/15",
        "storage_v2": 1, "is_zfs": 1, "hostname": "NAS-ES", "pool": "zpool1",
        "controllers": [{"id": "SCA", "serial": "Q17ES10001"}, {"id": "SCB", "serial": "Q17ES10002"}],
        "interfaces": [("eth0", 0, 0, "static", 1), ("eth1", 0, 1, "dhcp", 0),
                       ("eth2", 1, 0, "dhcp", 0), ("eth3", 1, 1, "dhcp", 0)],
        "service_port": 443,
    },
}

# Service binding: 11 services, each a bit mask over the interfaces (bit i = i-th interface).
# The 11th is the service port: the interfaces a client may register the NAS with.
SERVICES = ["web", "ssh", "telnet", "ftp", "smb", "afp", "nfs", "iscsi", "snmp", "rsync", "service_port"]


def new_state(model, host):
    m = MODELS[model]
    interfaces = []
    for i, (name, slot, manage, ip_type, online) in enumerate(m["interfaces"]):
        interfaces.append({
            "name": name, "slot": slot, "manage": manage, "ip_type": ip_type, "status": online,
            "ip": host if i == 0 else "0.0.0.0",
            "mac": "24:5E:BE:%02X:00:%02X" % (0x10 if model == "TS" else 0x20, i + 1),
        })
    all_ifaces = (1 << len(interfaces)) - 1
    services = {s: all_ifaces for s in m.get("services", SERVICES)}
    services["service_port"] = 1  # the first interface
    state = {"model": model, "m": m, "interfaces": interfaces, "services": services,
             "sessions": set(), "lock": threading.Lock()}
    for init in STATE_INITS:
        init(state)
    return state


STATE_INITS = []


def state_init(fn):
    STATE_INITS.append(fn)
    return fn


# ---- dispatch table ------------------------------------------------------------------

HANDLERS = {}


def cgi(path, func=None, auth=True):
    def register(fn):
        HANDLERS[(path, func)] = (fn, auth)
        return fn
    return register


def find_handler(path, params):
    func = params.get("func") or params.get("subfunc") or params.get("wiz_func")
    action = params.get("action")
    for key in ((path, "%s/%s" % (func, action)), (path, func), (path, None)):
        if key in HANDLERS:
            return HANDLERS[key]
    return None


def parse_params(text):
    # Values arrive unescaped (a Base64 password keeps its '+', '/', '='): split on the first '='
    # only and never turn '+' into a space.
    params = {}
    for part in text.split("&"):
        if part:
            key, _, value = part.partition("=")
            params.setdefault(unquote(key), unquote(value))
    return params


def to_xml(items):
    root = ET.Element("QDocRoot")
    add_items(root, items)
    return b'<?xml version="1.0" encoding="UTF-8"?>\n' + ET.tostring(root, encoding="utf-8")


def add_items(parent, items):
    for tag, value, *attrs in items:
        e = ET.SubElement(parent, tag, *attrs)
        if isinstance(value, list):
            add_items(e, value)
        elif value is not None:
            e.text = str(value)


# ---- replies shared by several CGIs ----------------------------------------------------

def model_items(state):
    m = state["m"]
    return [("model", [("internalModelName", m["internalModelName"]),
                       ("displayModelName", m["displayModelName"]),
                       ("storage_v2", m["storage_v2"]), ("is_zfs", m["is_zfs"]),
                       ("node_count", len(m["controllers"]))]),
            ("firmware", [("version", m["firmware"]), ("build", m["build"]), ("buildTime", m["buildTime"])]),
            ("hostname", m["hostname"])]


def controller_value(state, key):
    # per controller: ("sca", v) and, on a dual-controller model, ("scb", v)
    return [("sc" + c["id"][-1].lower(), key(c)) for c in state["m"]["controllers"]]


# ---- helpers the area modules share ------------------------------------------------------

def find(items, key, value):
    return next((i for i in items if str(i[key]) == str(value)), None)


def result(value):
    return [("result", value)]


def dev_id(state, slot):
    # a disk's dev_id: enclosure and slot, 4 hex digits each
    return "%04x%04x" % (state.get("enclosure", {}).get("id", 0), slot)


def disk(state, dev):
    """The disk (state["disks"], info.py) whose dev_id is dev, or None."""
    return next((d for d in state.get("disks", []) if dev_id(state, d["slot"]) == dev), None)


# ---- CGIs ------------------------------------------------------------------------------

@cgi("/cgi-bin/authLogin.cgi", auth=False)
def auth_login(state, params):
    items = model_items(state)
    if "user" not in params:  # the probe
        return items
    items = [("system_ready", 1)] + items
    try:
        password = base64.b64decode(params.get("pwd", "")).decode("utf-8")
    except ValueError:
        password = None
    if USERS.get(params["user"]) != password:
        return [("authPassed", 0), ("errorValue", -1)] + items
    sid = uuid.uuid4().hex[:8]
    with state["lock"]:
        state["sessions"].add(sid)
    return [("authPassed", 1), ("authSid", sid), ("isAdmin", 1)] + items


@cgi("/cgi-bin/sys/servicebindingrequest.cgi", "service_binding")
def service_binding(state, params):
    m = state["m"]
    return ([("model", [("displayModelName", m["displayModelName"]), ("internalModelName", m["internalModelName"])])]
            + [("tagEthnet", i["name"]) for i in state["interfaces"]]
            + [("tagService", state["services"][s]) for s in m.get("services", SERVICES)]
            + [("tagServiceAvailability", (1 << len(state["interfaces"])) - 1) for s in m.get("services", SERVICES)]
            + [("tagEnableServBind", 1)])


@cgi("/cgi-bin/sys/sysRequest.cgi", "net_setting/get_all_eth_ip")
def all_eth_ip(state, params):
    # in the order NasCgiEsV111.GetCorrespondingDataPorts reads them
    return [("func", [("ownContent", [("IPConfig", [("ethdev", i["name"]), ("ethSlotid", i["slot"]),
                                                    ("IPType", i["ip_type"]), ("IP", i["ip"])])
                                      for i in state["interfaces"]])])]


@cgi("/cgi-bin/sys/sysRequest.cgi", "net_setting")
def net_setting(state, params):
    infos = []
    for i in state["interfaces"]:
        ip = i["ip"].split(".")
        infos.append(("IPInfo", [("interfaceId", len(infos)), ("interfaceName", i["name"]), ("interfaceSlotid", i["slot"]),
                                 ("isManagePort", i["manage"]), ("IPType", i["ip_type"]),
                                 ("IP", [("IP1", ip[0]), ("IP2", ip[1]), ("IP3", ip[2]), ("IP4", ip[3])]),
                                 ("status", i["status"]), ("macAddress", i["mac"])]))
    # NAS.StructNetwork reads one func per part, named: TCP/IP (IPv4) and IPV6 (off here)
    return [("func", [("name", "TCP/IP"), ("ownContent", infos)]),
            ("func", [("name", "IPV6"), ("ownContent", [("ipv6Enable", 0)])])]


@cgi("/cgi-bin/sys/sysRequest.cgi", "sys_setting")
def sys_setting(state, params):
    return [("func", [("ownContent", [("system", [("port", state["port"]), ("SSLPort", 8443),
                                                  ("Serviceport", state["m"]["service_port"]), ("SSLForce", 0)])])])]


@cgi("/cgi-bin/management/manaRequest.cgi", "sysinfo")
def sysinfo(state, params):
    m = state["m"]
    items = model_items(state) + [("eth_mac1", state["interfaces"][0]["mac"])]
    if state["model"] == "TS":
        root = [("serial_number", m["controllers"][0]["serial"])]
    else:
        root = [("sys_info", [
            ("info", [("descript", "Server name")] + controller_value(state, lambda c: m["hostname"] + c["id"][-1])),
            ("info", [("descript", "Serial number")] + controller_value(state, lambda c: c["serial"])),
            ("info", [("descript", "Controller id")] + controller_value(state, lambda c: c["id"])),
        ])]
    return items + [("func", [("ownContent", [("root", root)])])]


# ---- HTTP ------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    state = None

    def do_GET(self):
        self.reply(self.path, "")

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.reply(self.path, self.rfile.read(length).decode("utf-8", "replace"))

    def reply(self, target, body):
        url = urlsplit(target)
        params = parse_params(url.query)
        params["_body"] = body
        if body and not body.lstrip().startswith("<"):
            for k, v in parse_params(body).items():
                params.setdefault(k, v)
        found = find_handler(url.path, params)
        if found is None:
            self.send_error(404)
            return
        fn, auth = found
        if auth and params.get("sid") not in self.state["sessions"]:
            items = [("authPassed", 0)]
        else:
            items = fn(self.state, params)
            if auth:
                items = [("authPassed", 1)] + items
        data = to_xml(items)
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


class Server(ThreadingHTTPServer):
    def server_bind(self):
        # no reverse DNS lookup of the address: inside a network namespace it waits for a resolver that is not there
        socketserver.TCPServer.server_bind(self)
        self.server_name, self.server_port = self.server_address[:2]


# ---- UDP discovery ---------------------------------------------------------------------

QUERY = bytes([0, 0, 0, 0, 0, 0, 0x43, 0x6C, 0, 0, 0x01, 0, 0, 0, 0x25, 0x04])
DISCOVERY_PORT = 8097


def firmware_bytes(version):
    major, minor, patch = (int(x) for x in version.split(".")[:3])
    return bytes([(major << 4) | minor, 0xFE, patch]) + bytes(5)


def discovery_reply(state):
    m = state["m"]
    mac = bytes(int(x, 16) for x in state["interfaces"][0]["mac"].split(":"))
    name = m["hostname"].encode("ascii")
    model = m["displayModelName"].encode("ascii") + b"\0"
    storage = (564).to_bytes(4, "little") + bytes([0, 2 if m["storage_v2"] else 1])
    packet = (mac + QUERY[6:8] + bytes([0x01]) + QUERY[9:16]
              + bytes([0x01, len(name)]) + name
              + bytes([0x49, len(model)]) + model
              + bytes([0x02, 8]) + firmware_bytes(m["firmware"])
              + bytes([0xCA, len(storage)]) + storage)
    return packet.ljust(128, b"\0")


def serve_discovery(state):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_BROADCAST, 1)
    sock.bind(("0.0.0.0", DISCOVERY_PORT))
    while True:
        data, _ = sock.recvfrom(2048)
        if data[:16] == QUERY:
            # the console listens for replies on the discovery port itself
            sock.sendto(discovery_reply(state), ("255.255.255.255", DISCOVERY_PORT))


# ---- start -----------------------------------------------------------------------------

def main():
    ap = argparse.ArgumentParser(description="Stand-in for the ZENRATEC NAS device")
    ap.add_argument("--port", type=int, default=8080)
    ap.add_argument("--model", choices=sorted(MODELS), default="TS")
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--discovery", action="store_true")
    ap.add_argument("--lifetime", type=float, default=1800)
    args = ap.parse_args()

    sys.modules["nas"] = sys.modules[__name__]  # the area modules beside this file register through "import nas"
    here = os.path.dirname(os.path.abspath(__file__))
    for name in sorted(f[:-3] for f in os.listdir(here) if f.endswith(".py") and f != "nas.py"):
        importlib.import_module(name)
    state = new_state(args.model, args.host)
    state["port"] = args.port
    Handler.state = state
    server = Server((args.host, args.port), Handler)
    server.daemon_threads = True
    threading.Thread(target=server.serve_forever, daemon=True).start()
    if args.discovery:
        threading.Thread(target=serve_discovery, args=(state,), daemon=True).start()

    time.sleep(args.lifetime)
    server.shutdown()


if __name__ == "__main__":
    main()
