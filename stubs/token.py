#!/usr/bin/env python3
# Stand-in for the sign-in service: prints a bearer token (JWT, HS512) for a user name,
# signed with the TokenKey of src/appsettings.json. Usage: token.py USERNAME
import base64, hashlib, hmac, json, os, sys, time


def part(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


settings = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "src", "appsettings.json")
key = json.load(open(settings))["TokenKey"].encode()
claims = {"unique_name": sys.argv[1], "exp": int(time.time()) + 7 * 24 * 3600}
head = part(json.dumps({"alg": "HS512", "typ": "JWT"}).encode()) + "." + part(json.dumps(claims).encode())
print(head + "." + part(hmac.new(key, head.encode(), hashlib.sha512).digest()))
