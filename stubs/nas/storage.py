"""Stand-in for the ZENRATEC NAS device: storage pools, volumes, shared folders, NFS and file clones.

Not the device's code: written from what 006_NAS (NasCgiBasic, the NasCgiEsV111 pieces, NasCgiEsV210/V220,
NasCgiTsSmbV400/V420/V430) sends and reads. Loaded by nas.py.

CGIs: disk/disk_manage.cgi (extra_get with store=poolInfo|volumeInfo|poolVolumeList, get_volume, pool_mgmt_set
(pool_create, pool_remove), volume_mgmt (vol_create, vol_remove), cache_vol_mgmt), wizReq.cgi (share_create:
add_share on a volume or on a pool, add_snapshot_share), priv/privRequest.cgi (share list, share/delete),
priv/privWizard.cgi (share_nfs_control get and set, share_property = resize), net/networkRequest.cgi (nfs_srv
get and apply), disk/snapshot.cgi (clone_path, get_clone_path_status).
Sizes are bytes; a size a caller sends is a number with an optional unit (B, KB, MB, GB, TB; GB when none).

State keys:
- "pools": [{"id", "name", "capacity", "free", "status", "owner", "raid_level", "disks" (dev ids)}];
  each model starts with pool "1" ("zpool1" on ES, a ZFS model) over the RAID groups of state["raids"] (info.py). "free" is the capacity
  less the thick volumes on the pool.
- "volumes": [{"no", "label", "pool", "capacity", "thin" (0|1), "status" (0 = ready), "cifs", "nfs", "afp",
  "ftp" (0|1)}]; a volume is mounted at /share/<label>.
- "shares": [{"name", "vol" (volume no), "hidden", "encrypted"}]; removing a volume removes its shares.
- "nfs": {"enabled" (NFS v2/v3 service), "v4", "acls": {share name: {"access", "hosts": [...]}}}.
- "clones": [{"id" (process id), "src", "dst"}]; a clone is made at once.
"""
import re
from urllib.parse import unquote

import nas
from nas import dev_id, disk, find, result

DISK = "/cgi-bin/disk/disk_manage.cgi"
GB = 1024 ** 3
UNITS = {"B": 1, "KB": 1024, "MB": 1024 ** 2, "GB": GB, "TB": 1024 ** 4}


@nas.state_init
def init(state):
    owner = state["m"]["controllers"][0]["id"]
    first = state["m"]["pool"]  # "1", or a ZFS pool id ("zpool1") on ES
    raids = [r for r in state.get("raids", []) if r.get("pool") == first]
    capacity = sum(raid_capacity(state, r["level"], r["disks"]) for r in raids) or 4 * 1024 ** 4
    disks = [dev_id(state, s) for r in raids for s in r["disks"]]
    state["pools"] = [{"id": first, "name": "Storage Pool 1", "capacity": capacity, "free": capacity, "status": 0,
                       "owner": owner, "raid_level": raids[0]["level"] if raids else 5, "disks": disks}]
    state["volumes"] = []
    state["shares"] = []
    state["nfs"] = {"enabled": 1, "v4": 0, "acls": {}}
    state["clones"] = []


# ---- helpers ---------------------------------------------------------------------------

def disk_size(state, dev):
    d = disk(state, dev)
    return d["capacity"] if d else None


def raid_capacity(state, level, slots, sizes=None):
    """Usable bytes of a RAID group (or ZFS layout) over the disks in the slots, or of the given disk sizes."""
    if sizes is None:
        sizes = [s for s in (disk_size(state, dev_id(state, slot)) for slot in slots) if s]
    if not sizes:
        return 0
    n, d = len(sizes), min(sizes)
    level = str(level)
    data = {"0": n, "stripe": n, "1": 1, "mirror": 1, "5": n - 1, "raidz1": n - 1, "6": n - 2, "raidz2": n - 2}
    return max(data.get(level, n), 1) * d


def size(text):
    m = re.match(r"^\s*([0-9.]+)\s*([KMGT]?B)?\s*$", text or "", re.I)
    if not m:
        return None
    return int(float(m.group(1)) * UNITS[(m.group(2) or "GB").upper()])


def find_pool(state, id_or_name):
    return find(state["pools"], "id", id_or_name) or find(state["pools"], "name", id_or_name)


def update_free(state, pool_id):
    pool = find(state["pools"], "id", pool_id)
    if pool is not None:
        pool["free"] = pool["capacity"] - sum(v["capacity"] for v in state["volumes"]
                                              if v["pool"] == pool_id and not v["thin"])


def add_volume(state, label, pool_id, capacity, thin, flags=(0, 0, 0, 0)):
    """The new volume, or None when the pool, label or free space do not allow it."""
    pool = find_pool(state, pool_id)
    if (pool is None or not label or capacity is None or capacity <= 0
            or find(state["volumes"], "label", label) or (not thin and capacity > pool["free"])):
        return None
    vol = {"no": max([v["no"] for v in state["volumes"]] + [0]) + 1, "label": label, "pool": pool["id"],
           "capacity": capacity, "thin": thin, "status": 0}
    vol.update(zip(("cifs", "nfs", "afp", "ftp"), flags))
    state["volumes"].append(vol)
    update_free(state, pool["id"])
    return vol


def add_share(state, name, vol, params):
    """The folder on the volume (None: the volume was refused); the reply."""
    if vol is None:
        return result(-1)
    state["shares"].append({"name": name, "vol": vol["no"], "hidden": 1 if params.get("hidden") == "1" else 0,
                            "encrypted": 1 if params.get("encryption") == "1" else 0})
    state["nfs"]["acls"][name] = {"access": "1", "hosts": []}
    return result(vol["no"])


def remove_share(state, share):
    state["shares"].remove(share)
    state["nfs"]["acls"].pop(share["name"], None)


def flag(params, key):
    return 1 if params.get(key) == "1" else 0


def volume_row(state, v):
    return ("row", [("vol_no", v["no"]), ("vol_label", v["label"]), ("capacity_bytes", v["capacity"]),
                    ("freesize_bytes", v["capacity"]), ("used_percent", "0 %"), ("vol_status", v["status"]),
                    ("encryptfs_bool", 0), ("encryptfs_active_bool", 0), ("vol_mount_path", "/share/" + v["label"]),
                    ("volume_type", 1), ("lv_type", "thin" if v["thin"] else "thick"), ("poolID", v["pool"]),
                    ("thin_volume", "yes" if v["thin"] else "no"), ("lv_threshold", "80 %"),
                    ("realsize_kb", v["capacity"] // 1024), ("unclean", "no"), ("cifs_enable", v["cifs"]),
                    ("nfs_enable", v["nfs"]), ("afp_enable", v["afp"]), ("ftp_enable", v["ftp"])])


def all_values(params, key):
    # every value of a key that repeats in the body (host_name=a&host_name=b)
    values = []
    for part in params.get("_body", "").split("&"):
        k, _, v = part.partition("=")
        if unquote(k) == key and v:
            values.append(unquote(v))
    return values


# ---- pools and volumes: disk_manage.cgi ---------------------------------------------------

@nas.cgi(DISK, "extra_get")
def extra_get(state, params):
    store = params.get("store")
    with state["lock"]:
        if store == "poolInfo":
            p = find(state["pools"], "id", params.get("poolID"))
            if p is None:
                return result(-1)
            return [("Pool_Index", [("poolID", p["id"]), ("pool_status", p["status"]),
                                    ("lun_meta_reserve_ratio", "0.05"), ("capacity_bytes", p["capacity"]),
                                    ("freesize_bytes", p["free"]), ("pool_owner", p["owner"])]), ("result", 0)]
        if store == "poolVolumeList":
            return [("Volume_Info", [("row", [("vol_no", v["no"]), ("vol_label", v["label"]), ("volume_type", 1)])
                                     for v in state["volumes"] if v["pool"] == params.get("poolID")]), ("result", 0)]
        if store == "volumeInfo":
            wanted = params.get("volumeID", "0").split(",")
            vols = [v for v in state["volumes"] if "0" in wanted or str(v["no"]) in wanted]
            return [("Volume_Info", [volume_row(state, v) for v in vols]), ("result", 0)]
    return result(-1)


@nas.cgi(DISK, "get_volume")
def get_volume(state, params):
    with state["lock"]:
        return [("Volume_Info", [volume_row(state, v) for v in state["volumes"]]), ("result", 0)]


@nas.cgi(DISK, "pool_mgmt_set")
def pool_mgmt_set(state, params):
    with state["lock"]:
        if params.get("pool_create") == "1":
            used = {d for p in state["pools"] for d in p["disks"]}
            used.update(dev_id(state, s) for r in state.get("raids", []) for s in r["spares"])
            disks = [d for d in params.get("dataDisks", "").split(",") if d]
            sizes = [disk_size(state, d) for d in disks]
            if not disks or None in sizes or used.intersection(disks) or len(set(disks)) != len(disks):
                return result(-1)
            level = params.get("raidLevel", "")
            capacity = raid_capacity(state, level, None, sizes)
            prefix = state["m"]["pool"].rstrip("0123456789")
            pool_id = prefix + str(max([int(p["id"][len(prefix):]) for p in state["pools"]] + [0]) + 1)
            state["pools"].append({"id": pool_id, "name": params.get("poolID") or "Storage Pool " + pool_id,
                                   "capacity": capacity, "free": capacity, "status": 0,
                                   "owner": state["m"]["controllers"][0]["id"], "raid_level": level, "disks": disks})
            return result(pool_id)
        if params.get("pool_remove") == "1":
            pool = find(state["pools"], "id", params.get("poolID"))
            # a pool that still holds volumes or LUNs stays
            if (pool is None or find(state["volumes"], "pool", pool["id"])
                    or find(state.get("luns", []), "pool", pool["id"])):
                return result(-1)
            state["pools"].remove(pool)
            return result(0)
    return result(-1)


def volume_mgmt(state, params):
    with state["lock"]:
        if params.get("vol_create") == "1":
            vol = add_volume(state, params.get("vol_label"), params.get("poolID"), size(params.get("vol_size")),
                             flag(params, "vol_type"))
            return result(vol["no"] if vol else -1)
        if params.get("vol_remove") == "1":
            vol = find(state["volumes"], "no", params.get("volumeID"))
            if vol is None:
                return result(-1)
            for share in [s for s in state["shares"] if s["vol"] == vol["no"]]:
                remove_share(state, share)
            state["volumes"].remove(vol)
            update_free(state, vol["pool"])
            return result(0)
    return result(-1)


nas.cgi(DISK, "volume_mgmt")(volume_mgmt)
nas.cgi(DISK, "volume_mgmt/remove")(volume_mgmt)


@nas.cgi(DISK, "cache_vol_mgmt")
def cache_vol_mgmt(state, params):
    # neither model has an SSD cache volume
    return [("Volume_Info", [("ssdcache_enable", 0)]), ("result", 0)]


# ---- shared folders: wizReq.cgi, privRequest.cgi, privWizard.cgi ---------------------------------

@nas.cgi("/cgi-bin/wizReq.cgi", "share_create/add_share")
def share_create(state, params):
    name = params.get("vol_name", "")
    with state["lock"]:
        if not name or find(state["shares"], "name", name):
            return result(-1)
        services = tuple(flag(params, k) for k in ("cifs_enable", "nfs_enable", "afp_enable", "ftp_enable"))
        if "pool_name" in params:  # a new volume on the pool, holding the folder
            vol = add_volume(state, name, params["pool_name"], size(params.get("vol_size")),
                             flag(params, "thin_pro"), services)
        else:  # a folder on an existing volume
            vol = find(state["volumes"], "no", params.get("vol_no"))
            if vol is not None:
                vol.update(zip(("cifs", "nfs", "afp", "ftp"), (max(a, b) for a, b in zip(
                    (vol["cifs"], vol["nfs"], vol["afp"], vol["ftp"]), services))))
        return add_share(state, name, vol, params)


@nas.cgi("/cgi-bin/wizReq.cgi", "share_create/add_snapshot_share")
def snapshot_share_create(state, params):
    name = params.get("share_name", "")
    with state["lock"]:
        if not name or find(state["shares"], "name", name):
            return result(-1)
        vol = add_volume(state, name, params.get("poolID"), size(params.get("vol_size")), flag(params, "vol_type"),
                         (0, 1, 0, 0))
        return add_share(state, name, vol, params)


@nas.cgi("/cgi-bin/priv/privRequest.cgi", "share")
def share_list(state, params):
    with state["lock"]:
        return [("shareInfo", [("supportACL", 1)]),
                ("data", [("share", [("shareName", s["name"]), ("hidden", s["hidden"]), ("encrypted", s["encrypted"]),
                                     ("selectVolume", s["vol"])]) for s in state["shares"]])]


@nas.cgi("/cgi-bin/priv/privRequest.cgi", "share/delete")
def share_delete(state, params):
    with state["lock"]:
        share = find(state["shares"], "name", params.get("sharename"))
        if share is None:
            return result(-1)
        remove_share(state, share)
        return result(0)


@nas.cgi("/cgi-bin/priv/privWizard.cgi", "share_property/share_property")
def share_property(state, params):
    with state["lock"]:
        share = find(state["shares"], "name", params.get("old_sharename"))
        new_name = params.get("sharename") or params.get("old_sharename")
        if share is None or (new_name != share["name"] and find(state["shares"], "name", new_name)):
            return result(-1)
        vol = find(state["volumes"], "no", share["vol"])
        capacity = size(params.get("vol_size")) if params.get("vol_size") else vol["capacity"]
        pool = find(state["pools"], "id", vol["pool"])
        if capacity is None or capacity <= 0 or (not vol["thin"] and capacity - vol["capacity"] > pool["free"]):
            return result(-1)
        vol["capacity"] = capacity
        for key in ("cifs", "nfs", "afp", "ftp"):
            if params.get(key + "_enable", "") != "":
                vol[key] = flag(params, key + "_enable")
        if new_name != share["name"]:
            state["nfs"]["acls"][new_name] = state["nfs"]["acls"].pop(share["name"])
            share["name"] = new_name
        update_free(state, pool["id"])
        return result(0)


def nfs_acl_get(state, params):
    with state["lock"]:
        acl = state["nfs"]["acls"].get(params.get("sharename"))
        if acl is None:
            return result(-1)
        # the TS line reads allowIp, the ES line host_name ("none" when empty)
        return [("allowIp", ", ".join(acl["hosts"])), ("host_name", ",".join(acl["hosts"]) or "none"),
                ("access", acl["access"]), ("result", 0)]


nas.cgi("/cgi-bin/priv/privWizard.cgi", "share_nfs_control")(nfs_acl_get)
nas.cgi("/cgi-bin/priv/privWizard.cgi", "share_nfs_control/get_share_nfs_control")(nfs_acl_get)


@nas.cgi("/cgi-bin/priv/privWizard.cgi", "share_nfs_control/share_nfs_control")
def nfs_acl_set(state, params):
    # TS: allow_ip="a, b"; ES: one host_name=... per host
    if "allow_ip" in params:
        hosts = [h for h in re.split(r"[, ]+", params["allow_ip"]) if h]
    else:
        hosts = all_values(params, "host_name")
    with state["lock"]:
        acl = state["nfs"]["acls"].get(params.get("sharename"))
        if acl is None:
            return result(-1)
        acl["hosts"] = list(dict.fromkeys(hosts))
        acl["access"] = params.get("access", acl["access"])
        return result(0)


# ---- NFS service: networkRequest.cgi -----------------------------------------------------

@nas.cgi("/cgi-bin/net/networkRequest.cgi", "nfs_srv")
def nfs_srv(state, params):
    nfs = state["nfs"]
    with state["lock"]:
        if params.get("apply") == "1":  # a service not ticked is turned off
            nfs["enabled"] = flag(params, "chk_nfsserver")
            nfs["v4"] = flag(params, "chk_nfsserver_v4")
        return [("func", [("ownContent", [("nfsServerEnabled", nfs["enabled"]),
                                          ("nfsServerEnabledV4", nfs["v4"])])]), ("result", 0)]


# ---- file clones: snapshot.cgi ------------------------------------------------------------

def share_of(state, path):
    """(share, error) for /share/<folder>/<file> or /<folder>/<file>."""
    m = re.match(r"^(?:/share)?/([^/]+)/(.+)$", path or "")
    if not m:
        return None, -5
    share = find(state["shares"], "name", m.group(1))
    return share, (0 if share else -4)


@nas.cgi("/cgi-bin/disk/snapshot.cgi", "clone_path")
def clone_path(state, params):
    src, dst = params.get("srcpath", ""), params.get("dstpath", "")
    with state["lock"]:
        src_share, error = share_of(state, src)
        if error:
            return result(error)
        dst_share, error = share_of(state, dst)
        if error:
            return result(-5)  # the destination folder must exist
        pool = lambda s: find(state["volumes"], "no", s["vol"])["pool"]
        if pool(src_share) != pool(dst_share):
            return result(-2)
        if src == dst or (params.get("overwrite") != "1" and find(state["clones"], "dst", dst)):
            return result(-3)
        clone = {"id": max([c["id"] for c in state["clones"]] + [1000]) + 1, "src": src, "dst": dst}
        state["clones"] = [c for c in state["clones"] if c["dst"] != dst] + [clone]
        return result(clone["id"])


@nas.cgi("/cgi-bin/disk/snapshot.cgi", "get_clone_path_status")
def get_clone_path_status(state, params):
    # 0: the clone is done; -1: no such clone
    with state["lock"]:
        clone = find(state["clones"], "id", params.get("process_id"))
        return result(0 if clone and clone["dst"] == params.get("file_path") else -1)
