#!/usr/bin/env python3
# Stand-in for a Moodle site's web-service REST API (webservice/rest/server.php), for runs and tests.
# Answers only the four functions the program calls, from the users and enrolments it stores in memory,
# refuses a wrong token, and prints each change. Usage: moodle.py [port] [token]
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl, urlsplit

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
TOKEN = sys.argv[2] if len(sys.argv) > 2 else "moodle-token"
users = {}
enrolments = set()


def error(code, message):
    return {"exception": "moodle_exception", "errorcode": code, "message": message}


def items(params, prefix):
    found = {}
    for key, value in params.items():
        if key.startswith(prefix + "["):
            index, field = key[len(prefix) + 1:].rstrip("]").split("][")
            found.setdefault(index, {})[field] = value
    return found.values()


def call(function, params):
    if function == "core_user_get_users_by_field":
        values = [v for k, v in params.items() if k.startswith("values[")]
        return [u for u in users.values() if str(u.get(params.get("field"))) in values]
    if function == "core_user_create_users":
        created = []
        for user in items(params, "users"):
            if any(u["username"] == user.get("username") for u in users.values()):
                return error("invalidparameter", "Username already exists: " + user.get("username", ""))
            user["id"] = len(users) + 1
            users[user["id"]] = user
            created.append({"id": user["id"], "username": user["username"]})
            print("created user", json.dumps(user), flush=True)
        return created
    if function == "core_user_update_users":
        for user in items(params, "users"):
            uid = int(user.pop("id"))
            if uid not in users:
                return error("invaliduser", "Invalid user")
            users[uid].update(user)
            print("updated user", json.dumps(users[uid]), flush=True)
        return {"warnings": []}
    if function == "enrol_manual_enrol_users":
        for enrol in items(params, "enrolments"):
            if int(enrol["userid"]) not in users:
                return error("invaliduser", "Invalid user")
            enrolments.add((enrol["roleid"], enrol["userid"], enrol["courseid"]))
            print("enrolled user", enrol["userid"], "in course", enrol["courseid"], "as role", enrol["roleid"], flush=True)
        return None
    return error("invalidrecord", "Can't find data record in database table external_functions.")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.do_POST()

    def do_POST(self):
        url = urlsplit(self.path)
        params = dict(parse_qsl(url.query))
        length = int(self.headers.get("Content-Length") or 0)
        params.update(parse_qsl(self.rfile.read(length).decode()))
        if url.path != "/webservice/rest/server.php":
            self.send_error(404)
            return
        if params.pop("wstoken", None) != TOKEN:
            answer = error("invalidtoken", "Invalid token - token not found")
        else:
            answer = call(params.pop("wsfunction", ""), params)
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


print("moodle stand-in listening on 127.0.0.1:%d" % PORT, flush=True)
HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
