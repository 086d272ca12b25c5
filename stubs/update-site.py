#!/usr/bin/env python3
"""Stand-in for the maker's update site (http://updates.example/): serves the files under
update-site/ on 127.0.0.1:8642 to programs that use it as their HTTP proxy
(http_proxy=http://127.0.0.1:8642), taking the path from the request's absolute URL."""
import functools, http.server, os, urllib.parse

class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-site")
http.server.ThreadingHTTPServer(("127.0.0.1", 8642), functools.partial(Handler, directory=folder)).serve_forever()
