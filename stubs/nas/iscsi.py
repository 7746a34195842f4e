"""Stand-in for the ZENRATEC NAS device: iSCSI targets, initiators (ACLs), LUNs, LUN snapshots and
clones, and the snapshot-sync job list.

Not the device's code: written from what 006_NAS (NasCgiEsV111 pieces, NasCgiTsSmbV400/V420) sends
and reads. Loaded by nas.py.

CGIs: disk/iscsi_portal_setting.cgi (extra_get, get_all, set), disk/iscsi_target_setting.cgi
(add_target, remove_target, edit_target, add_init, edit_init, remove_init, add_lun = map,
edit_lun = LUN enable on a target, remove_lun = unmap), disk/iscsi_lun_setting.cgi (add_lun,
edit_lun = resize, remove_lun), disk/snapshot.cgi (create_snapshot, clone_qsnapshot),
accessrights/accessrightsRequest.cgi (get_hostlist: one host per initiator IQN of the ACLs, and the hosts
apply_addhost adds by name and IP address),
disk/snap_sync.cgi (job_status).
Block-based LUNs live on a pool of state["pools"] (storage.py); file-based LUNs on a path. The portal lists
the volumes of state["volumes"] (storage.py).

State keys:
- "iscsi": portal {"enabled", "port", "isns", "isns_ip", "prefix", "postfix"} and id counters
- "targets": [{"index", "name", "alias", "iqn", "iqn_scb", "status" (0 on, -1 off), "owner"}]
- "acls": [{"target" (index), "iqn", "alias", "host" (host id), "chap", "chap_name", "mchap", "mchap_name"}]
- "hosts": [{"hostid", "name", "descript", "netaddrs" ([("ipv4" | "ipv6", address)])}]: the hosts added by name
- "luns": [{"index", "name", "capacity" (bytes), "pool" (id, "" when file-based), "path", "thin" (0|1),
  "file_based", "naa", "sector", "targets" ([target index, enabled 0|1]), "snapshots" ([{"id", "name",
  "create_time"}])}]
- "sync_jobs": names of the source drives (LUN names or volume names) of snapshot-sync jobs; ES only
  (the TS line does not ask). The ES model starts with a replicated LUN "SyncLun" and a job on it,
  and a job on the volume "SyncVol". job_status also lists the shares of sra.py's SnapSync jobs.
"""
import time
import uuid

import nas
from nas import find, result

PORTAL = "/cgi-bin/disk/iscsi_portal_setting.cgi"
TARGET = "/cgi-bin/disk/iscsi_target_setting.cgi"
LUN = "/cgi-bin/disk/iscsi_lun_setting.cgi"
SNAPSHOT = "/cgi-bin/disk/snapshot.cgi"
ACCESS = "/cgi-bin/accessrights/accessrightsRequest.cgi"
GB = 1024 ** 3


@nas.state_init
def init(state):
    m = state["m"]
    postfix = m["controllers"][0]["serial"][-6:].lower()
    state["iscsi"] = {"enabled": 0, "port": 3260, "isns": 0, "isns_ip": "",
                      "prefix": "iqn.2004-04.com.zenratec:%s:iscsi" % m["internalModelName"].lower(),
                      "postfix": postfix + (".0" if len(m["controllers"]) > 1 else ""),
                      "next_target": 0, "next_lun": 0, "next_host": 1, "next_snapshot": 1}
    state["targets"] = []
    state["acls"] = []
    state["hosts"] = []
    state["luns"] = []
    state["sync_jobs"] = []
    if state["model"] == "ES":
        new_lun(state, "SyncLun", 10 * GB, state["m"]["pool"], "", 1, False)
        state["sync_jobs"] = ["SyncLun", "SyncVol"]


def new_lun(state, name, capacity, pool, path, thin, file_based, sector="512"):
    lun = {"index": state["iscsi"]["next_lun"], "name": name, "capacity": capacity, "pool": pool,
           "path": path or name, "thin": thin, "file_based": file_based, "sector": sector,
           "naa": "6e843b6" + uuid.uuid4().hex[:25], "targets": [], "snapshots": []}
    state["iscsi"]["next_lun"] += 1
    state["luns"].append(lun)
    return lun


def number(params, key, default=-1):
    try:
        return int(params.get(key, default))
    except ValueError:
        return default


# ---- replies ---------------------------------------------------------------------------

def target_items(state, t, with_luns):
    items = [("targetIndex", t["index"]), ("targetName", t["name"]),
             ("targetIQN", t["iqn"], {"active": "1"}),
             ("targetIQN_scb", t["iqn_scb"], {"active": "1" if t["iqn_scb"] else "0"}),
             ("targetAlias", t["alias"]), ("targetStatus", t["status"]), ("target_owner", t["owner"])]
    if with_luns:
        items.append(("targetLUNList", [("LUNIndex", l["index"]) for l in state["luns"]
                                        if any(m[0] == t["index"] for m in l["targets"])]))
    return items


def lun_items(state, lun):
    pool = find(state.get("pools", []), "id", lun["pool"])
    mapped = bool(lun["targets"])
    return [("LUNIndex", lun["index"]), ("LUNName", lun["name"]),
            ("LUNCapacity", "%g GB" % (lun["capacity"] / GB)), ("LUNStatus", 2 if mapped else 1),
            ("LUNThinAllocate", lun["thin"]), ("LUNNAA", lun["naa"]), ("poolID", lun["pool"]), ("volno", 0),
            ("VolumeBase", "no" if lun["file_based"] else "yes"), ("LUNPath", lun["path"]),
            ("LUNVolFree", pool["free"] if pool else ""),
            ("LUNTargetList", [x for t, enabled in lun["targets"]
                               for x in (("targetIndex", t), ("LUNEnable", enabled))]),
            ("LUNOPPercent", "100"), ("encryptfs_bool", 0), ("encryptfs_active_bool", 0),
            ("block_size", lun["sector"]), ("lun_owner", "SCA"), ("bMap", 1 if mapped else 0)]


def portal_items(state):
    p = state["iscsi"]
    return [("bServiceEnable", p["enabled"]), ("servicePort", p["port"]), ("bISNSEnable", p["isns"]),
            ("ISNSIP", p["isns_ip"]), ("targetIQNPrefix", p["prefix"]), ("targetIQNPostfix", p["postfix"]),
            ("VolumeList", [("volumeInfo", [("volumeName", v["label"]), ("volumePath", "/share/" + v["label"]),
                                             ("volumeSize", "%g GB" % (v["capacity"] / GB)), ("vol_no", v["no"])])
                            for v in state.get("volumes", [])])]


def acl_items(state, target_index):
    acls = [a for a in state["acls"] if a["target"] == target_index]
    return [("targetACL", [("targetInitListCnt", len(acls))]
             + [("targetInitInfo", [("initiatorIQN", a["iqn"]), ("initiatorAlias", a["alias"])]) for a in acls]),
            ("targetHostList", [("targetHostListCnt", len(acls))]
             + [("targetHostInfo", [("hostIndex", a["host"])]) for a in acls])]


# ---- iscsi_portal_setting.cgi ------------------------------------------------------------

@nas.cgi(PORTAL, "extra_get")
def extra_get(state, params):
    with state["lock"]:
        if "lun_info" in params:
            lun = find(state["luns"], "index", params.get("lunID"))
            return [("LUNInfo", lun_items(state, lun))] if lun else []
        if "extra_lun_index" in params:  # the LUNs still there (a deleted LUN has gone at once)
            return [("LUNInfo", [("row", [("LUNIndex", l["index"])]) for l in state["luns"]])]
        if "targetInfo" in params:
            t = find(state["targets"], "index", params.get("targetIndex"))
            if t is None:
                return result(-1)
            # the initiators allowed on a target that is on are taken as connected
            conns = [("initiatorConnInfo", [("initiatorIQN", a["iqn"]), ("IP", "127.0.0.1")])
                     for a in state["acls"] if a["target"] == t["index"] and t["status"] == 0]
            row = target_items(state, t, False) + [("initiatorConnList", conns)] + acl_items(state, t["index"])
            return [("targetInfo", [("row", row)])]
        if "targetList" in params:
            return [("iSCSITargetList", [("targetInfo", target_items(state, t, False)) for t in state["targets"]])]
        if "lunList" in params:
            return [("iSCSILUNList", [("LUNInfo", lun_items(state, l)) for l in state["luns"]])]
        if "iSCSI_portal" in params:
            return [("iSCSIPortal", portal_items(state))]
        return result(-1)


@nas.cgi(PORTAL, "get_all")
def get_all(state, params):
    with state["lock"]:
        rows = []
        for t in state["targets"]:
            iqns = [a["iqn"] for a in state["acls"] if a["target"] == t["index"]]
            if iqns:
                rows.append(("row", [("targetIndex", t["index"])] + [("initiatorIQN", i) for i in iqns]))
        return [("iSCSIPortal", portal_items(state)),
                ("iSCSITargetList", [("targetInfo", target_items(state, t, True)) for t in state["targets"]]),
                ("iSCSILUNList", [("LUNInfo", lun_items(state, l)) for l in state["luns"]]),
                ("targetACL", rows)]


@nas.cgi(PORTAL, "set")
def portal_set(state, params):
    with state["lock"]:
        p = state["iscsi"]
        p["enabled"] = number(params, "bServiceEnable", p["enabled"])
        p["port"] = number(params, "servicePort", p["port"])
        p["isns"] = number(params, "biSNSEnable", p["isns"])
        p["isns_ip"] = params.get("ISNSIP", p["isns_ip"])
        return result(0)


# ---- iscsi_target_setting.cgi ------------------------------------------------------------

@nas.cgi(TARGET, "add_target")
def add_target(state, params):
    name = params.get("targetName", "")
    with state["lock"]:
        if not name or find(state["targets"], "name", name):
            return result(-1)
        p = state["iscsi"]
        iqn = "%s.%s.%s" % (p["prefix"], name.lower(), p["postfix"])
        t = {"index": p["next_target"], "name": name, "alias": params.get("targetAlias", name), "iqn": iqn,
             "iqn_scb": iqn[:-2] + ".1" if len(state["m"]["controllers"]) > 1 else "", "status": 0,
             "owner": params.get("controller_name") or "SCA"}
        p["next_target"] += 1
        state["targets"].append(t)
        return result(t["index"])


@nas.cgi(TARGET, "remove_target")
def remove_target(state, params):
    with state["lock"]:
        t = find(state["targets"], "index", params.get("targetIndex"))
        if t is None:
            return result(-1)
        state["targets"].remove(t)
        state["acls"] = [a for a in state["acls"] if a["target"] != t["index"]]
        for lun in state["luns"]:
            lun["targets"] = [m for m in lun["targets"] if m[0] != t["index"]]
        return result(0)


@nas.cgi(TARGET, "edit_target")
def edit_target(state, params):
    with state["lock"]:
        t = find(state["targets"], "index", params.get("targetIndex"))
        if t is None:
            return result(-1)
        t["name"] = params.get("targetName", t["name"])
        t["alias"] = params.get("targetAlias", t["alias"])
        t["status"] = number(params, "targetStatus", t["status"])
        return result(0)


def chap(acl, params):
    acl.update(chap=number(params, "bCHAPEnable", 0), chap_name=params.get("CHAPUserName", ""),
               mchap=number(params, "bMutualCHAPEnable", 0), mchap_name=params.get("mutualCHAPUserName", ""))


@nas.cgi(TARGET, "add_init")
def add_init(state, params):
    iqn = params.get("initiatorIQN", "")
    with state["lock"]:
        t = find(state["targets"], "iqn", params.get("targetIQN"))
        if t is None or not iqn or any(a["target"] == t["index"] and a["iqn"] == iqn for a in state["acls"]):
            return result(-1)
        same = find(state["acls"], "iqn", iqn)
        if same:
            host = same["host"]
        else:
            host = state["iscsi"]["next_host"]
            state["iscsi"]["next_host"] += 1
        acl = {"target": t["index"], "iqn": iqn, "alias": params.get("initiatorAlias") or iqn, "host": host}
        chap(acl, params)
        state["acls"].append(acl)
        return result(0)


@nas.cgi(TARGET, "edit_init")
def edit_init(state, params):
    with state["lock"]:
        acls = [a for a in state["acls"] if str(a["target"]) == params.get("targetIndex")]
        if "initiatorIQN" in params:
            acls = [a for a in acls if a["iqn"] == params["initiatorIQN"]]
        else:
            acls = acls[number(params, "initiatorIndex", 0):][:1]
        if not acls:
            return result(-1)
        chap(acls[0], params)
        return result(0)


@nas.cgi(TARGET, "remove_init")
def remove_init(state, params):
    with state["lock"]:
        t = find(state["targets"], "iqn", params.get("targetIQN"))
        acl = t and next((a for a in state["acls"] if a["target"] == t["index"]
                          and a["iqn"] == params.get("initiatorIQN")), None)
        if not acl:
            return result(-1)
        state["acls"].remove(acl)
        return result(0)


def lun_and_target(state, params):
    return (find(state["luns"], "index", params.get("LUNIndex")),
            find(state["targets"], "index", params.get("targetIndex")))


@nas.cgi(TARGET, "add_lun")
def map_lun(state, params):
    with state["lock"]:
        lun, t = lun_and_target(state, params)
        if lun is None or t is None or any(m[0] == t["index"] for m in lun["targets"]):
            return result(-1)
        lun["targets"].append([t["index"], 1])
        # the LUN number on the target: its place among the target's LUNs
        return result(sum(1 for l in state["luns"] for m in l["targets"] if m[0] == t["index"]) - 1)


@nas.cgi(TARGET, "edit_lun")
def enable_lun(state, params):
    with state["lock"]:
        lun, t = lun_and_target(state, params)
        mapping = lun and t and next((m for m in lun["targets"] if m[0] == t["index"]), None)
        if not mapping:
            return result(-1)
        mapping[1] = number(params, "LUNEnable", 1)
        return result(0)


@nas.cgi(TARGET, "remove_lun")
def unmap_lun(state, params):
    with state["lock"]:
        lun, t = lun_and_target(state, params)
        mapping = lun and t and next((m for m in lun["targets"] if m[0] == t["index"]), None)
        if not mapping:
            return result(-1)
        lun["targets"].remove(mapping)
        return result(0)


# ---- iscsi_lun_setting.cgi ---------------------------------------------------------------

@nas.cgi(LUN, "add_lun")
def add_lun(state, params):
    name = params.get("LUNName", "")
    capacity = number(params, "LUNCapacity", 0) * GB
    thin = number(params, "LUNThinAllocate", number(params, "LUNThinAllocation", 0))
    file_based = params.get("FileIO") == "yes"
    with state["lock"]:
        if not name or capacity <= 0 or find(state["luns"], "name", name):
            return result(-1)
        pool = "" if file_based else params.get("poolID", "")
        if not file_based:
            found = find(state.get("pools", []), "id", pool)
            if found is None or (thin == 0 and capacity > int(found["free"])):
                return result(-1)
        t = None
        if "targetIndex" in params:
            t = find(state["targets"], "index", params["targetIndex"])
            if t is None:
                return result(-1)
        lun = new_lun(state, name, capacity, pool, params.get("LUNPath", "") if file_based else name, thin,
                      file_based, params.get("LUNSectorSize", "512"))
        if t is not None:
            lun["targets"].append([t["index"], 1])
        return result(lun["index"])


@nas.cgi(LUN, "edit_lun")
def resize_lun(state, params):
    try:
        size = float(params.get("LUNCapacity", ""))
    except ValueError:
        return result(-1)
    capacity = int(size * (1024 if params.get("edit_lun_unitSelector") == "TB" else 1) * GB)
    with state["lock"]:
        lun = find(state["luns"], "index", params.get("LUNIndex"))
        if lun is None or capacity < lun["capacity"]:  # a LUN only grows
            return result(-1)
        lun["capacity"] = capacity
        return result(0)


@nas.cgi(LUN, "remove_lun")
def remove_lun(state, params):
    with state["lock"]:
        lun = find(state["luns"], "index", params.get("LUNIndex"))
        if lun is None:
            return result(-1)
        state["luns"].remove(lun)
        return result(0)


# ---- snapshot.cgi: LUN snapshots and clones ----------------------------------------------------

@nas.cgi(SNAPSHOT, "create_snapshot")
def create_snapshot(state, params):
    if state["model"] == "TS":  # the TS firmware answers in this order, with the snapshot id as result
        order = ("snapshot_id", "snapshot_name", "snapshot_size", "expire_min", "create_time", "vital",
                 "snapshot_owner", "mount_path")
    else:
        order = ("snapshot_id", "snapshot_name", "snapshot_size", "create_time", "expire_min",
                 "snapshot_owner", "mount_path", "vital")
    with state["lock"]:
        lun = find(state["luns"], "index", params.get("lunID"))
        name = params.get("snapshot_name", "")
        if lun is None or not name:  # a refusal in the shape of a success: the block with empty/zero values
            return [("SnapshotInfo", [(k, 0 if k in ("snapshot_size", "expire_min", "vital") else "")
                                      for k in order])] + result(-1)
        snap = {"id": str(state["iscsi"]["next_snapshot"]), "name": name,
                "create_time": time.strftime("%Y/%m/%d %H:%M:%S")}
        state["iscsi"]["next_snapshot"] += 1
        lun["snapshots"].append(snap)
    v = {"snapshot_id": snap["id"], "snapshot_name": name, "snapshot_size": 0, "create_time": snap["create_time"],
         "expire_min": params.get("expire_min", "0"), "snapshot_owner": "SCA", "mount_path": "", "vital": params.get("vital", "0")}
    return [("SnapshotInfo", [(k, v[k]) for k in order])] + result(snap["id"] if state["model"] == "TS" else 0)


@nas.cgi(SNAPSHOT, "clone_qsnapshot")
def clone_snapshot(state, params):
    with state["lock"]:
        source = next((l for l in state["luns"] for s in l["snapshots"] if s["id"] == params.get("snapshotID")), None)
        name = params.get("new_name", "")
        t = find(state["targets"], "index", params.get("targetIndex"))
        if source is None or not name or find(state["luns"], "name", name) or t is None:
            return result(-1)
        lun = new_lun(state, name, source["capacity"], source["pool"], "" if not source["file_based"] else source["path"] + "_" + name,
                      source["thin"], source["file_based"], source["sector"])
        lun["targets"].append([t["index"], 1])
        return result(0)


# ---- initiator hosts and snapshot-sync jobs ------------------------------------------------

@nas.cgi(ACCESS, "get_hostlist")
def host_list(state, params):
    with state["lock"]:
        hosts = {}
        for a in state["acls"]:
            hosts.setdefault(a["host"], (a["alias"], "", [("iqn", a["iqn"])], []))
        for h in state["hosts"]:
            hosts[h["hostid"]] = (h["name"], h["descript"], [], h["netaddrs"])
        return [("content", [("host", [("index", i), ("hostid", h), ("name", name), ("descript", descript),
                                       ("os", ""), ("iqns", iqns), ("netaddrs", netaddrs)])
                             for i, (h, (name, descript, iqns, netaddrs)) in enumerate(sorted(hosts.items()))])]


@nas.cgi(ACCESS, "apply_addhost")
def add_host(state, params):
    name = params.get("name", "")
    netaddrs = [("ipv" + v, params["ipaddr_v" + v]) for v in "46" if params.get("ipaddr_v" + v)]  # IPv4 or IPv6
    with state["lock"]:
        if not name or not netaddrs or find(state["hosts"], "name", name):
            return result(-1)
        state["hosts"].append({"hostid": state["iscsi"]["next_host"], "name": name,
                               "descript": params.get("descript", ""), "netaddrs": netaddrs})
        state["iscsi"]["next_host"] += 1
        return result(0)


@nas.cgi("/cgi-bin/disk/snap_sync.cgi", "job_status")
def job_status(state, params):
    with state["lock"]:
        shares = [d["path"].split("/")[-1] for d in state["replication"]["devices"]]
        return [("func", [("job", [("src_drive", d)]) for d in state["sync_jobs"] + shares])]
