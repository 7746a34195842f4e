"""Stand-in for the ZENRATEC NAS device: LUN snapshots for the VSS hardware provider and for
snapshot agents, on /cgi-bin/disk/snapshot.cgi.

Not the device's code: written from what 006_NAS's NasCgiTsSmbV420 and NasCgiEsV111 send and read.
Loaded by nas.py.

LUNs are known by NAA: those of the iSCSI module (state["luns"], "naa" and "file_based") and one LUN this
module seeds on each model, SEED_LUN_NAA (block-based), for snapshot jobs that need a LUN to exist.
State keys:
- "vss_luns": {naa: {"lun_type": 0 block | 1 file, "suspended": bool}} (the seeded LUN, and the
  iSCSI LUNs a snapshot call has touched while they exist: each call looks the LUN up in state["luns"])
- "snapshots": [{"naa", "lun_naa", "vss_id", "task_id", "agent_task", "mapped", "recovered", "reverted"}]
- "vss_tasks": {task_id: {"lun_naa", "vss_id", "agent_task", "status", "snapshot_naa", "message"}};
  a task has finished (status 1) once it is created: the snapshot is taken at once.
- "agents": {agent_id: {"security_key", "port", "version"}}
- "vss_log": [(type, severity, message)]
"""
import uuid

import nas
from nas import result

CGI = "/cgi-bin/disk/snapshot.cgi"
SEED_LUN_NAA = "6e843b6000000000000000000000f001"


@nas.state_init
def init(state):
    state["vss_luns"] = {SEED_LUN_NAA: {"lun_type": 0, "suspended": False}}
    state["snapshots"] = []
    state["vss_tasks"] = {}
    state["agents"] = {}
    state["vss_log"] = []


def ok(items=()):
    return list(items) + result(0)


def fail(message):
    return result(-1) + [("message", message)]


def lun(state, naa):
    """The LUN's snapshot record, or None when no LUN has this NAA."""
    if naa == SEED_LUN_NAA:
        return state["vss_luns"][naa]
    found = next((l for l in state.get("luns", []) if l.get("naa") == naa), None)
    if found is None:
        state["vss_luns"].pop(naa, None)  # the LUN was deleted
        return None
    return state["vss_luns"].setdefault(naa, {"lun_type": 1 if found.get("file_based") else 0, "suspended": False})


def suspended(state, params):
    """The record of the LUN named when its cache is suspended, else None."""
    found = lun(state, params.get("LUNNAA"))
    return found if found is not None and found["suspended"] else None


def snapshot(state, naa):
    return next((s for s in state["snapshots"] if s["naa"] == naa), None)


def start_task(state, lun_naas, vss_id="", agent_task=None):
    """Takes a snapshot of each LUN and records the task (finished). None if a LUN is missing."""
    if not lun_naas or any(lun(state, n) is None for n in lun_naas):
        return None
    task_id = str(len(state["vss_tasks"]) + 1)
    snaps = []
    for n in lun_naas:
        snap = {"naa": "6e843b6" + uuid.uuid4().hex[:25], "lun_naa": n, "vss_id": vss_id, "task_id": task_id,
                "agent_task": agent_task, "mapped": None, "recovered": False, "reverted": 0}
        state["snapshots"].append(snap)
        snaps.append(snap["naa"])
    state["vss_tasks"][task_id] = {"lun_naa": ",".join(lun_naas), "vss_id": vss_id, "agent_task": agent_task,
                                   "status": 1, "snapshot_naa": ",".join(snaps), "message": "finished"}
    return task_id


# ---- VSS hardware provider --------------------------------------------------------------

@nas.cgi(CGI, "vss_create_snapshot")
def vss_create_snapshot(state, params):
    with state["lock"]:
        task_id = start_task(state, [params.get("LUNNAA", "")], params.get("vssID", ""))
    if task_id is None:
        return fail("LUN not found")
    # the ES firmware names the task "task_id", the TS firmware "taskID"
    return ok([("task_id" if state["model"] == "ES" else "taskID", task_id), ("message", "n/a")])


@nas.cgi(CGI, "vss_get_task_info")
def vss_get_task_info(state, params):
    with state["lock"]:
        task = state["vss_tasks"].get(params.get("taskID"))
        if task is None:
            return [("status", -1), ("snapshot_NAA", ""), ("message", "task not found")]
        return [("status", task["status"]), ("snapshot_NAA", task["snapshot_naa"]), ("message", task["message"])]


@nas.cgi(CGI, "vss_del_snapshot")
def vss_del_snapshot(state, params):
    with state["lock"]:
        snap = snapshot(state, params.get("snapshot_lun_NAA"))
        if snap is None:
            return fail("snapshot not found")
        state["snapshots"].remove(snap)
    return ok()


@nas.cgi(CGI, "vss_map_snapshot")
def vss_map_snapshot(state, params):
    with state["lock"]:
        snap = snapshot(state, params.get("snapshot_lun_NAA"))
        if snap is None or not params.get("initiatorIQN"):
            return fail("snapshot not found")
        snap["mapped"] = params["initiatorIQN"]
    return ok()


@nas.cgi(CGI, "vss_recover_snapshot")
def vss_recover_snapshot(state, params):
    # a snapshot is recovered for the initiator it is mapped to, as a snapshot of the LUN named
    with state["lock"]:
        snap = snapshot(state, params.get("snapshot_lun_NAA"))
        if (snap is None or snap["lun_naa"] != params.get("LUNNAA")
                or snap["mapped"] is None or snap["mapped"] != params.get("initiatorIQN")):
            return fail("snapshot not mapped to this initiator")
        snap["recovered"] = True
    return ok()


@nas.cgi(CGI, "vss_get_luninfo")
def vss_get_luninfo(state, params):
    with state["lock"]:
        found = lun(state, params.get("original_lun_NAA"))
    if found is None:
        return [("lun_type", -1), ("result", -1)]
    return [("lun_type", found["lun_type"]), ("result", 0)]


@nas.cgi(CGI, "log_message")
def log_message(state, params):
    with state["lock"]:
        state["vss_log"].append((params.get("type", ""), params.get("severity", ""), params.get("msg", "")))
    return ok()


@nas.cgi(CGI, "vss_cache_suspend")
def vss_cache_suspend(state, params):
    with state["lock"]:
        found = lun(state, params.get("LUNNAA"))
        if found is None:
            return fail("LUN not found")
        found["suspended"] = True
    return ok()


@nas.cgi(CGI, "vss_cache_resume")
def vss_cache_resume(state, params):
    with state["lock"]:
        found = suspended(state, params)
        if found is None:
            return fail("cache of the LUN is not suspended")
        found["suspended"] = False
    return ok()


@nas.cgi(CGI, "vss_cache_get_suspend_status")
def vss_cache_get_suspend_status(state, params):
    # 0: the cache is suspended (flushed); a LUN whose cache is not suspended has no status
    with state["lock"]:
        if suspended(state, params) is None:
            return fail("cache of the LUN is not suspended")
    return ok()


# ---- snapshot agents --------------------------------------------------------------------

@nas.cgi(CGI, "agentRegister")
def agent_register(state, params):
    agent_id = params.get("agentId", "")
    if not agent_id:
        return result(-1)
    with state["lock"]:
        state["agents"][agent_id] = {"security_key": params.get("securityKey", ""),
                                     "port": params.get("agentPort", ""), "version": ""}
    return ok()


@nas.cgi(CGI, "agentUnregister")
def agent_unregister(state, params):
    with state["lock"]:
        if state["agents"].pop(params.get("agentId"), None) is None:
            return result(-1)
    return ok()


@nas.cgi(CGI, "agentUpdate")
def agent_update(state, params):
    with state["lock"]:
        agent = state["agents"].get(params.get("agentId"))
        if agent is None:
            return result(-1)
        agent["version"] = params.get("agentVersion", "")
    return ok()


@nas.cgi(CGI, "agentTakeSnapshot")
def agent_take_snapshot(state, params):
    # lunNaa may name several LUNs, comma-separated
    with state["lock"]:
        task_id = start_task(state, [n for n in params.get("lunNaa", "").split(",") if n],
                             agent_task=params.get("taskId", ""))
    if state["model"] != "ES":  # the TS firmware answers the task id in "result"
        return result(task_id if task_id is not None else -1)
    if task_id is None:
        return fail("LUN not found")
    return ok([("task_id", task_id)])


@nas.cgi(CGI, "agentRevertSnapshot")
def agent_revert_snapshot(state, params):
    # reverts each LUN named to the snapshot the agent's task took of it
    with state["lock"]:
        snaps = [next((s for s in state["snapshots"] if s["agent_task"] == params.get("taskId") and s["lun_naa"] == n),
                      None) for n in params.get("lunNaa", "").split(",")]
        if not snaps or None in snaps:
            return result(-1)
        for s in snaps:
            s["reverted"] += 1
    return ok()
