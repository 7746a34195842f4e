"""Stand-in for the ZENRATEC NAS device: session end, NAS information, disks, RAID groups and the enclosure.

Not the device's code: written from what 006_NAS's NasCGI classes send and read. Loaded by nas.py.
State keys: "disks", "raids", "enclosure", "freesize_alert"; it reads "pools" and "nfs" (storage.py) and "iscsi" (iscsi.py).
The host list (accessrightsRequest.cgi get_hostlist) is iscsi.py's.
A disk is addressed as the NAS's dev_id: enclosure and slot, 4 hex digits each ("0000:0001" -> "00000001").
"""
import nas
from nas import disk

# per model: enclosure bays, disks (slot, type, capacity in bytes, model, rpm), RAID groups (id, level, slots, spares, pool)
HARDWARE = {
    "TS": {"slots": 4,
           "disks": [(1, "HDD", 4000787030016, "WD40EFRX", 5400), (2, "HDD", 4000787030016, "WD40EFRX", 5400),
                     (3, "SSD", 500107862016, "Samsung SSD 860", 0), (4, "HDD", 4000787030016, "WD40EFRX", 5400)],
           "raids": [(1, 1, [1, 2], [], "1")]},
    "ES": {"slots": 16,
           "disks": [(n, "HDD", 8001563222016, "HUH728080AL", 7200) for n in range(1, 9)],
           "raids": [(1, 5, [1, 2, 3, 4, 5], [6], "zpool1")]},
}

# model_get_limitation, per model, in the order the ES line reads them
LIMITS = {
    "TS": [("MAX_DISK_NUM_PER_RAID5", 16), ("MAX_RAID_PER_POOL", 16), ("MAX_POOL_NUM", 64), ("MAX_POOL_SIZE", "1 PB"),
           ("MAX_VOLUME_NUM", 128), ("MAX_VOLUME_SIZE", "250 TB"), ("MIN_VOLUME_SIZE", "10 GB"),
           ("IS_CACHE_VOLUME_SUPPORT", 1), ("MAX_CACHE_VOLUME_SIZE", "4 TB"), ("MIN_CACHE_VOLUME_SIZE", "1 GB"),
           ("SAMBA4_SUPPORT", 1), ("FILE_BASED_SUPPORT", 1), ("IS_FLEXIBLE_VOLUME_SUPPORT", 1),
           ("pool_snapshot_reserved_percent", 20)],
    "ES": [("MAX_DISK_NUM_PER_RAID5", 16), ("MAX_RAID_PER_POOL", 32), ("MAX_POOL_NUM", 256), ("MAX_POOL_SIZE", "2 PB"),
           ("MAX_VOLUME_NUM", 1023), ("MAX_VOLUME_SIZE", "1 PB"), ("MIN_VOLUME_SIZE", "1 GB"),
           ("IS_CACHE_VOLUME_SUPPORT", 1), ("MAX_CACHE_VOLUME_SIZE", "16 TB"), ("MIN_CACHE_VOLUME_SIZE", "1 GB"),
           ("SAMBA4_SUPPORT", 1), ("FILE_BASED_SUPPORT", 0), ("IS_FLEXIBLE_VOLUME_SUPPORT", 1)],
}


@nas.state_init
def init(state):
    hw = HARDWARE[state["model"]]
    state["enclosure"] = {"id": 0, "slots": hw["slots"]}
    state["disks"] = [{"slot": slot, "type": kind, "capacity": size, "model": model, "rpm": rpm, "status": 0,
                       "health": "OK", "serial": "%s%04d" % (state["m"]["controllers"][0]["serial"][:6], slot)}
                      for slot, kind, size, model, rpm in hw["disks"]]
    state["raids"] = [{"id": rid, "level": level, "disks": disks, "spares": spares, "pool": pool}
                      for rid, level, disks, spares, pool in hw["raids"]]
    state["freesize_alert"] = {"enable": 1, "size_mb": 3072}


def raid_groups(state):
    """state["raids"], and one RAID group for each pool storage.py made from disks (pool["disks"], dev ids)."""
    groups = list(state["raids"])
    for p in state.get("pools", []):
        if p.get("disks") and not any(r["pool"] == p["id"] for r in groups):
            level = str(p.get("raid_level", 0))
            groups.append({"id": max([r["id"] for r in groups] + [0]) + 1, "pool": p["id"], "spares": [],
                           "level": int(level) if level.isdigit() else ZFS_LEVELS.get(level, 0),
                           "disks": [int(d[4:], 16) for d in p["disks"]]})
    return groups


ZFS_LEVELS = {"stripe": 0, "mirror": 1, "raidz1": 5, "raidz2": 6}


def raid_rows(groups):
    return [("row", [("raidID", r["id"]), ("raid_level", r["level"]),
                     ("spare_hd_list", " ".join(str(s) for s in r["spares"])),
                     ("pd_list", " ".join(str(s) for s in r["disks"]))]) for r in groups]


@nas.cgi("/cgi-bin/authLogout.cgi")
def auth_logout(state, params):
    with state["lock"]:
        state["sessions"].discard(params.get("sid"))
    return [("result", 0)]


@nas.cgi("/cgi-bin/management/manaRequest.cgi", "netinfo")
def netinfo(state, params):
    # the NFS service (storage.py) and the iSCSI service (iscsi.py's portal)
    return [("nfsEnabled", state["nfs"]["enabled"]), ("bServiceEnable", state["iscsi"]["enabled"])]


@nas.cgi("/cgi-bin/disk/disk_manage.cgi", "model_get_limitation")
def model_limitation(state, params):
    return LIMITS[state["model"]]


@nas.cgi("/cgi-bin/sys/sysRequest.cgi", "hardware")
def hardware(state, params):
    alert = state["freesize_alert"]
    return [("func", [("ownContent", [("freesizeAlert", [("enable", alert["enable"]), ("size", alert["size_mb"])])])])]


@nas.cgi("/cgi-bin/disk/disk_manage.cgi", "get_enclosure")
def get_enclosure(state, params):
    pools, groups = [], raid_groups(state)
    for p in state.get("pools", []):
        capacity, free = int(p["capacity"]), int(p["free"])
        members = [("row", [("memberID", r["id"]), ("raid_level", r["level"]), ("member_status", 0)])
                   for r in groups if r["pool"] == p["id"]]
        pools.append(("row", [("poolID", p["id"]), ("Pool_Raid_Info", members), ("pool_status", p.get("status", 0)),
                              ("capacity_bytes", capacity), ("freesize_bytes", free),
                              ("pool_threshold", "%d %%" % p.get("threshold", 80)),
                              ("pool_used", "%d %%" % ((capacity - free) * 100 // capacity if capacity else 0)),
                              ("pool_owner", p.get("owner", state["m"]["controllers"][0]["id"])),
                              ("pool_uuid", p.get("uuid", p["id"]))]))
    return [("Pool_Info", pools), ("Raid_Info", raid_rows(groups)), ("result", 0)]


@nas.cgi("/cgi-bin/disk/disk_manage.cgi", "get_all")
def get_all(state, params):
    groups = raid_groups(state)
    used = {s for r in groups for s in r["disks"]}
    spares = {s for r in groups for s in r["spares"]}
    by_slot = {d["slot"]: d for d in state["disks"]}
    rows = []
    for slot in range(1, state["enclosure"]["slots"] + 1):
        d = by_slot.get(slot)
        if d is None:  # an empty bay
            rows.append(("row", [("hd_no", slot), ("hd_status", -5), ("hd_type", "")]))
            continue
        rows.append(("row", [("is_creatable", int(slot not in used and slot not in spares)),
                             ("capacity_bytes", d["capacity"]), ("hd_status", d["status"]), ("hd_type", d["type"]),
                             ("hd_ifssd", int(d["type"] == "SSD")), ("hd_global_spare", int(slot in spares)),
                             ("hd_no", slot), ("pd_type", "SATA"), ("hd_revision", "1.0"), ("hd_rpm", d["rpm"])]))
    return [("Raid_Info", raid_rows(groups)), ("Disk_Info", rows), ("result", 0)]


@nas.cgi("/cgi-bin/disk/qsmart.cgi", "summary")
def smart_summary(state, params):
    d = disk(state, params.get("dev_id"))
    if d is None:
        return [("result", -1)]
    return [("Summary", [("HDNo", params["dev_id"]), ("SumHealth", d["health"])])]


@nas.cgi("/cgi-bin/disk/qsmart.cgi", "driveinfo")
def drive_info(state, params):
    d = disk(state, params.get("dev_id"))
    if d is None:
        return [("DriveInfo", [("Exists", "No")])]
    return [("DriveInfo", [("ModelFamily", d["model"].split()[0]), ("Model", d["model"]), ("Serial", d["serial"]),
                           ("Exists", "Yes")])]
