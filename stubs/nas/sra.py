"""Stand-in for the ZENRATEC NAS device: SnapSync replication as the SRA sees it.

Not the device's code: written from what 006_NAS's NasCgiEsV111 sends to sra/sraRequest.cgi (an XML
<Request> in the body, func= in the query) and what it reads back. Loaded by nas.py.
State key: "replication": this NAS's array id, its one peer array, and the replicated devices
(shares), each with a SnapSync job; each share is also a thin NFS volume and shared folder of
storage.py's state from the start. Failover promotes a target device, reverse turns a failed-over
target into a source, restore turns it back; test failover adds and removes a snapshot.
"""
import itertools
import time
from xml.etree import ElementTree as ET

import nas
import storage  # imported first, so its state_init makes the pools and volumes before init_replication adds to them

SRA = "/cgi-bin/sra/sraRequest.cgi"

# The device codes NasCgiEsV111 tells apart.
NOT_EXIST = -200005              # "%s doesn't exist" (test failover, failover)
TEST_ALREADY = -603202           # failover test already executed
TEST_NOT_EXECUTED = -603303      # failover test not executed
NO_JOB = -601020                 # cannot find snapsync job for device
SOURCE_DISCONNECTED = -601103    # failed to connect source server
JOB_RUNNING = -603501            # the job is running
ALREADY_REVERSED = -603601
ALREADY_RESTORED = -603701
# reverse / restore compare the device code with the server's own constants
PATH_NOT_EXIST = -2147482367     # NasCGI.ERROR_FAILOVER_TARGETPATH_NOT_EXIST
JOB_ENABLED = -2147482365        # NasCGI.ERROR_FAILOVER_SNAPSYNC_JOB_ENABLE

# This NAS's shares under SnapSync: name, role of this NAS's copy, job status.
JOBS = [("RepSource", "source", "complete"), ("RepBroken", "target", "broken-off")] + \
       [("Rep%d" % i, "target", "complete") for i in range(1, 9)]


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())


@nas.state_init
def init_replication(state):
    ip = state["interfaces"][0]["ip"]
    devices = []
    for name, role, status in JOBS:
        path = "/share/" + name
        vol = storage.add_volume(state, name, state["pools"][0]["id"], 10 * storage.GB, 1, (0, 1, 0, 0))
        storage.add_share(state, name, vol, {})
        devices.append({"path": path, "type": "NFS", "identity": ip + ":" + path, "role": role, "origin": role,
                        "peer_path": path, "device_state": "0", "sync_id": "sync-0", "sync_status": status,
                        "rp_id": "rp-0", "rp_time": now(), "snapshot": None,
                        "schedule": {"type": "weekly", "days_of_month": "", "days_of_week": "1,3,5",
                                     "hours": "2", "minutes": "30"}})
    state["replication"] = {"array": state["m"]["hostname"], "peer": "NAS-DR", "devices": devices,
                            "ids": itertools.count(1)}


# ---- request ---------------------------------------------------------------------------

def local(e):
    return e.tag.rsplit("}", 1)[-1]


def children(e, name):
    return [c for c in e if local(c) == name] if e is not None else []


def child(e, name):
    found = children(e, name)
    return found[0] if found else None


class Request:
    def __init__(self, state, params):
        root = ET.fromstring(params["_body"])
        self.params = child(root, "Parameters")
        rep = state["replication"]
        array = child(self.params, "Array")
        peer = child(self.params, "PeerArray")
        # devices are known only for this NAS's array (and its peer where the request names one)
        self.ours = array is not None and array.text == rep["array"] and (peer is None or peer.text == rep["peer"])
        self.rep = rep

    def device(self, path, role=None):
        if not self.ours:
            return None
        for d in self.rep["devices"]:
            if d["path"] == path and (role is None or d["role"] == role):
                return d
        return None


def error(tag, path, dtype, code):
    return (tag, [("Error", None, {"code": str(code)})], {"path": path, "type": dtype or ""})


def recovery_point(d):
    return ("RecoveryPoint", [("Time", d["rp_time"])], {"id": d["rp_id"]})


def device_state(d):
    return "read-write" if d["role"] == "source" or d["device_state"] == "2" else "read-only"


def element(d, content, tag="TargetDevice", **attrs):
    """The device's element in a reply: the content, the device's path and type, and attrs."""
    return (tag, content, dict({"path": d["path"], "type": d["type"]}, **attrs))


def each_device(tag, role, missing):
    """A CGI over the request's <tag>s/<tag> elements (path attribute): reply(state, d, e) answers for the
    device d of element e with its element, or with an error code. A path with no device (of the role)
    gets the error code 'missing', or is left out where missing is None."""
    def wrap(reply):
        def handler(state, params):
            req = Request(state, params)
            out = []
            with state["lock"]:
                for e in children(child(req.params, tag + "s"), tag):
                    path = e.get("path")
                    d = req.device(path, role)
                    found = missing if d is None else reply(state, d, e)
                    if isinstance(found, int):
                        out.append(error(tag, path, d and d["type"], found))
                    elif found is not None:
                        out.append(found)
            return [(tag + "s", out)]
        return handler
    return wrap


# ---- CGIs ------------------------------------------------------------------------------

@nas.cgi(SRA, "getPeerArrays")
def get_peer_arrays(state, params):
    rep, m = state["replication"], state["m"]
    return [("Model", [("Name", m["displayModelName"]), ("Vendor", "ZENRATEC")]),
            ("Array", None, {"id": rep["array"]}),
            ("PeerArrays", [("PeerArray", None, {"id": rep["peer"]})]),
            ("ReplicationSoftware", [("Name", "SnapSync"), ("Version", m["firmware"])])]


@nas.cgi(SRA, "getReplicatedDevices")
def get_replicated_devices(state, params):
    req = Request(state, params)
    sources, targets = [], []
    with state["lock"]:
        for d in req.rep["devices"] if req.ours else []:
            attrs = {"path": d["path"], "type": d["type"], "identity": d["identity"], "state": device_state(d)}
            if d["role"] == "source":
                sources.append(("SourceDevice", [("TargetDevice", None, {"path": d["peer_path"]})], attrs))
                continue
            attrs["deviceState"] = d["device_state"]
            content = []
            if d["snapshot"]:
                content = [("Snapshot", None, d["snapshot"]), recovery_point(d)]
            targets.append(("TargetDevice", content, attrs))
    return [("SourceDevices", sources), ("TargetDevices", targets)]


@nas.cgi(SRA, "syncOnce")
@each_device("TargetDevice", "target", NO_JOB)
def sync_once(state, d, e):
    if d["sync_status"] == "broken-off":
        return SOURCE_DISCONNECTED
    if d["sync_status"] == "running":
        return JOB_RUNNING
    n = next(state["replication"]["ids"])
    d.update(sync_id="sync-%d" % n, sync_status="running", rp_id="rp-%d" % n, rp_time=now())
    return element(d, [("DeviceSync", None, {"id": d["sync_id"], "status": d["sync_status"]})])


@nas.cgi(SRA, "getSyncStatus")
@each_device("TargetDevice", "target", None)
def get_sync_status(state, d, e):
    status = d["sync_status"]
    if e.get("syncId") != d["sync_id"] and status != "broken-off":
        status = "complete"  # an earlier sync of this job
    elif status == "running":
        d["sync_status"] = status = "complete"  # the copy is done by the time it is asked about
    return element(d, [("DeviceSync", None, {"id": e.get("syncId"), "status": status})])


@nas.cgi(SRA, "getReplicationSettings")
@each_device("TargetDevice", None, None)
def get_replication_settings(state, d, e):
    replicated, source = (d["path"], d["peer_path"]) if d["role"] == "target" else (d["peer_path"], d["path"])
    return element(d, [("ReplicationSettings", [
        ("ReplicatedDevice", replicated), ("SourceDevice", source), ("Schedule", None, dict(d["schedule"]))])])


@nas.cgi(SRA, "startTestFailover")
@each_device("TargetDevice", "target", NOT_EXIST)
def start_test_failover(state, d, e):
    if d["snapshot"]:
        return TEST_ALREADY
    snap = "%s/@snapshot/%s" % (d["path"], d["rp_id"])
    d["snapshot"] = {"path": snap, "identity": d["identity"].split(":")[0] + ":" + snap}
    d["device_state"] = "1"
    return element(d, [("Snapshot", [recovery_point(d)], d["snapshot"])])


@nas.cgi(SRA, "stopTestFailover")
@each_device("TargetDevice", "target", NOT_EXIST)
def stop_test_failover(state, d, e):
    if not d["snapshot"]:
        return TEST_NOT_EXECUTED
    d["snapshot"], d["device_state"] = None, "0"
    return element(d, [("Success", "1")])


@nas.cgi(SRA, "failover")
@each_device("TargetDevice", "target", NOT_EXIST)
def failover(state, d, e):
    d["device_state"], d["snapshot"] = "2", None  # promoted: read-write, the job stops taking syncs
    return element(d, [recovery_point(d)], state=device_state(d), identity=d["identity"])


def reverse_family(change):
    # Devices/Device@path with ReplicationSettings (ReplicatedDevice, SourceDevice, optional Schedule)
    def reply(state, d, e):
        code = change(d)
        if code:
            return code
        schedule = child(child(e, "ReplicationSettings"), "Schedule")
        if schedule is not None:
            d["schedule"] = {k: schedule.get(k, "") for k in d["schedule"]}
        return element(d, [("Success", "1")], "Device")
    return each_device("Device", None, PATH_NOT_EXIST)(reply)


def prepare_reverse(d):
    return 0 if d["role"] == "source" and d["origin"] == "source" else ALREADY_REVERSED


def reverse(d):
    if d["role"] == "source":
        return ALREADY_REVERSED
    if d["device_state"] != "2":
        return JOB_ENABLED  # not failed over: the job still replicates into this device
    d.update(role="source", device_state="0", snapshot=None, sync_status="complete")
    return 0


def prepare_restore(d):
    return 0 if d["role"] != d["origin"] else ALREADY_REVERSED


def restore(d):
    if d["role"] == d["origin"]:
        return ALREADY_RESTORED
    d.update(role=d["origin"], device_state="0", snapshot=None, sync_status="complete")
    return 0


nas.cgi(SRA, "prepareReverseReplication")(reverse_family(prepare_reverse))
nas.cgi(SRA, "reverseReplication")(reverse_family(reverse))
nas.cgi(SRA, "prepareRestoreReplication")(reverse_family(prepare_restore))
nas.cgi(SRA, "RestoreReplication")(reverse_family(restore))
