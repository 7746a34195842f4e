"""Stand-in for the ZENRATEC NAS device: iSCSI QoS (bandwidth limit) on disk_manage.cgi.

Not the device's code: written from what 006_NAS's NasCgiEsV210 sends and reads. Loaded by nas.py.
State key: "qos" = {"enabled": 0|1, "policies": [policy dicts], "groups": [group dicts]}.
Names are unique; a group refers to an existing policy; what is deleted must exist.
"""
import nas
from nas import find, result

CGI = "/cgi-bin/disk/disk_manage.cgi"
POLICY_FIELDS = ("weight", "io_type", "max", "min", "burst", "burst_time")


@nas.state_init
def init(state):
    state["qos"] = {"enabled": 0, "policies": [], "groups": []}


def policy_values(params):
    return {f: params.get(f, "") for f in POLICY_FIELDS}


@nas.cgi(CGI, "qos/get_all_info")
def get_all_info(state, params):
    qos = state["qos"]
    with state["lock"]:
        rows = [("row", [("policy_name", p["policy_name"])] + [(f, p[f]) for f in POLICY_FIELDS])
                for p in qos["policies"]]
        return [("status", qos["enabled"]), ("qos_policy", rows)]


@nas.cgi(CGI, "qos/set")
def set_qos(state, params):
    with state["lock"]:
        state["qos"]["enabled"] = 1 if params.get("enable") == "1" else 0
    return result(0)


@nas.cgi(CGI, "qos_policy/create")
def create_policy(state, params):
    qos, name = state["qos"], params.get("policy_name", "")
    with state["lock"]:
        if not name or find(qos["policies"], "policy_name", name):
            return result(-1)
        policy = {"policy_name": name}
        policy.update(policy_values(params))
        qos["policies"].append(policy)
    return result(0)


@nas.cgi(CGI, "qos_policy/modify")
def modify_policy(state, params):
    with state["lock"]:
        policy = find(state["qos"]["policies"], "policy_name", params.get("policy_name"))
        if policy is None:
            return result(-1)
        policy.update(policy_values(params))
    return result(0)


def delete(kind, key):
    # removes the policy or group named by the parameter 'key' from state["qos"][kind]
    def handler(state, params):
        items = state["qos"][kind]
        with state["lock"]:
            item = find(items, key, params.get(key))
            if item is None:
                return result(-1)
            items.remove(item)
        return result(0)
    return handler


nas.cgi(CGI, "qos_policy/delete")(delete("policies", "policy_name"))


@nas.cgi(CGI, "qos_group/create")
def create_group(state, params):
    qos, name = state["qos"], params.get("group_name", "")
    with state["lock"]:
        if (not name or find(qos["groups"], "group_name", name)
                or find(qos["policies"], "policy_name", params.get("policy_name")) is None):
            return result(-1)
        qos["groups"].append({k: params.get(k, "") for k in ("group_name", "pool_id", "type", "member", "policy_name")})
    return result(0)


nas.cgi(CGI, "qos_group/delete")(delete("groups", "group_name"))
