#!/usr/bin/env python3
"""Stub server for Diandu: a small working replacement for the three servers the program uses.

- configuration server: /api/desktop/app-config, /api/desktop/video/config (with its book section)
- textbook server: /api/books (built-in GradeBook format), /api/books/list (configured format),
  /api/book/init, /api/book/page, /pages/<bookid>/<n>.png, /covers/<bookid>.png, /audio/<bookid>/<n>-<i>.wav
- video server: /video/api/list (base64-encoded JSON), /video/episodes (HTML), /video/api/play
- update package: /update/package.zip, zipped from stubs/update/

Answers come from the data files in stubs/data/ (read on every request) and from the request; every
URL it hands out is built from the request's Host header.
Run: python3 stubs/server.py [--port 8765] [--data DIR]
"""
import argparse, base64, hashlib, html, io, json, math, os, struct, urllib.parse, zipfile, zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
DATA = os.path.join(HERE, "data")


def load(name):
    with open(os.path.join(DATA, name), encoding="utf-8") as f:
        return json.load(f)


def png(width, height, background, rects):
    """A PNG of one colour with filled rectangles (x1, y1, x2, y2 in pixels, colour)."""
    rows = [bytearray(bytes(background) * width) for _ in range(height)]
    for x1, y1, x2, y2, colour in rects:
        for y in range(max(0, y1), min(height, y2)):
            rows[y][x1 * 3:x2 * 3] = bytes(colour) * (x2 - x1)
    raw = b"".join(b"\0" + bytes(row) for row in rows)

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))
    return (b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0))
            + chunk(b"IDAT", zlib.compress(raw, 6)) + chunk(b"IEND", b""))


def wav(seconds, frequency, rate=8000):
    count = int(seconds * rate)
    samples = b"".join(struct.pack("<h", int(8000 * math.sin(2 * math.pi * frequency * i / rate))) for i in range(count))
    return (b"RIFF" + struct.pack("<I", 36 + len(samples)) + b"WAVEfmt " + struct.pack("<IHHIIHH", 16, 1, 1, rate, rate * 2, 2, 16)
            + b"data" + struct.pack("<I", len(samples)) + samples)


def update_package():
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for name in sorted(os.listdir(os.path.join(HERE, "update"))):
            with open(os.path.join(HERE, "update", name), "rb") as f:
                archive.writestr(zipfile.ZipInfo(name, (2026, 1, 1, 0, 0, 0)), f.read())
    return buffer.getvalue()


def find_book(book_id):
    books = load("books.json")
    for book in books["books"]:
        if book["bookid"] == book_id:
            return book, books["pageSets"][book["pages"]]
    return None, None


class Handler(BaseHTTPRequestHandler):
    def base(self):
        return "http://" + self.headers.get("Host", "localhost")

    def send(self, status, body, content_type="application/json; charset=utf-8"):
        if not isinstance(body, bytes):
            body = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length).decode("utf-8")
        if "json" in (self.headers.get("Content-Type") or ""):
            return {k: str(v) for k, v in json.loads(body or "{}").items()}
        return {k: v[0] for k, v in urllib.parse.parse_qs(body).items()}

    def do_GET(self):
        self.route(dict(urllib.parse.parse_qsl(urllib.parse.urlsplit(self.path).query)))

    def do_POST(self):
        self.route(self.form())

    def route(self, args):
        path = urllib.parse.urlsplit(self.path).path
        parts = path.strip("/").split("/")
        routes = {
            "/api/desktop/app-config": self.app_config,
            "/api/desktop/video/config": self.video_config,
            "/update/package.zip": lambda a: self.send(200, update_package(), "application/zip"),
            "/api/books": lambda a: self.book_list(a, False),
            "/api/books/list": lambda a: self.book_list(a, True),
            "/api/book/init": self.book_init,
            "/api/book/page": self.book_page,
            "/video/api/list": self.video_list,
            "/video/episodes": self.episodes,
            "/video/api/play": self.play,
        }
        if path in routes:
            return routes[path](args)
        if len(parts) == 2 and parts[0] == "covers":
            return self.cover(parts[1][:-len(".png")])
        if len(parts) == 3 and parts[0] == "pages":
            return self.page_image(parts[1], parts[2][:-len(".png")])
        if len(parts) == 3 and parts[0] == "audio":
            return self.audio(parts[1], parts[2][:-len(".wav")])
        self.send(404, {"code": 404, "msg": "not found"})

    # configuration server
    def app_config(self, args):
        update = load("app-config.json")
        package = update_package()
        digest = hashlib.sha256(package).hexdigest()
        if update.pop("announceWrongHash", False):
            digest = hashlib.sha256(b"not the package").hexdigest()
        update.update({"downloadUrl": self.base() + "/update/package.zip", "packageType": "zip", "platform": "win-x64",
                       "packageSizeBytes": len(package), "sha256": digest})
        self.send(200, {"code": 0, "msg": "ok", "update": update})

    def video_config(self, args):
        b = self.base()
        network = {"timeoutMs": 8000, "maxResponseBytes": 4 * 1024 * 1024}
        video = {
            "version": "stub-1", "enabled": load("videos.json").get("enabled", False), "network": network,
            "urls": {"root": b + "/video/episodes", "list": b + "/video/api/list", "play": b + "/video/api/play"},
            "list": {"enabled": True, "strategy": "json",
                     "request": {"method": "POST", "bodyType": "form",
                                 "params": {"grade": "{gradeId}", "subject": "{subjectId}", "version": "{versionId}"}},
                     "response": {"errorPath": "error", "encodedDataPath": "data", "listPath": "list"},
                     "item": {"idPath": "id", "titlePath": "title", "countPath": "count", "typePath": "type", "moduleIdPath": "module.id"},
                     "filter": {"minimumCount": 1, "type": 1, "moduleId": 3}},
            "episodes": {"enabled": True, "strategy": "html", "request": {"method": "GET", "query": {"id": "{videoId}"}},
                         "html": {"itemClass": "episode-item", "idAttribute": "data-id", "vipAttribute": "data-vip", "titleClass": "episode-title"}},
            "play": {"enabled": True, "strategy": "json", "request": {"method": "POST", "bodyType": "form", "params": {"id": "{episodeId}", "video": "{videoId}"}},
                     "response": {"successPath": "success", "urlPath": "data.url", "m3u8Path": "data.m3u8", "errorPath": "msg"}},
        }
        book = {
            "version": "stub-1", "enabled": True, "network": network,
            "urls": {"root": b + "/", "list": b + "/api/books/list", "init": b + "/api/book/init?bookid={bookid}",
                     "page": b + "/api/book/page?bookid={bookid}&pageNum={pageNum}"},
            "list": {"request": {"method": "GET", "query": {"grade": "{grade}", "term": "{term}"}},
                     "response": {"codePath": "code", "successCode": 0, "listPath": "data.list", "cachedPath": "data.cached"},
                     "item": {"idPath": "bookid", "titlePath": "title", "gradePath": "grade", "updateTimePath": "updatetime",
                              "coverPath": "cover", "coverUrlPath": "coverUrl"}},
        }
        self.send(200, {"code": 0, "msg": "ok", "data": {"schemaVersion": 1, "video": video, "book": book}})

    # textbook server
    def book_list(self, args, configured):
        grade, term = args.get("grade", ""), args.get("term", "")
        if grade not in [str(g) for g in range(1, 7)] or term not in ("a", "b"):
            return self.send(200, {"code": 400, "msg": "年级或学期参数错误。"})
        items = [{"bookid": book["bookid"], "title": book["title"], "grade": str(book["grade"]) + book["term"],
                  "updatetime": book["updatetime"], "cover": "/covers/" + book["bookid"] + ".png",
                  "coverUrl": self.base() + "/covers/" + book["bookid"] + ".png"}
                 for book in load("books.json")["books"] if str(book["grade"]) == grade and book["term"] == term]
        if configured:
            return self.send(200, {"code": 0, "data": {"list": items, "cached": False}})
        self.send(200, {"code": 0, "data": items, "cached": False})

    def page_data(self, book, pages, number):
        page = pages[number - 1]
        return {"bookid": book["bookid"], "bookTitle": book["title"], "pageNum": number, "pageIndex": str(number - 1),
                "dir": page["dir"], "title": page["title"], "imageUrl": "/pages/%s/%d.png" % (book["bookid"], number),
                "hotspots": [dict({k: spot[k] for k in ("x1", "y1", "x2", "y2", "translation")},
                                  audio="/audio/%s/%d-%d.wav" % (book["bookid"], number, i) if spot["seconds"] else "")
                             for i, spot in enumerate(page["hotspots"])]}

    def book_init(self, args):
        book, pages = find_book(args.get("bookid", ""))
        if not book:
            return self.send(200, {"code": 404, "msg": "没有找到这本课本（%s）。" % args.get("bookid", ""), "data": None})
        directory = [{"pageNum": str(n), "dir": page["dir"], "title": page["title"]} for n, page in enumerate(pages, 1)]
        directory[0] = self.page_data(book, pages, 1)
        self.send(200, {"code": 0, "msg": "ok", "data": {"book": {"bookid": book["bookid"], "title": book["title"]}, "pages": directory}})

    def book_page(self, args):
        book, pages = find_book(args.get("bookid", ""))
        number = int(args.get("pageNum", "0") or 0)
        if not book or not 1 <= number <= len(pages):
            return self.send(200, {"code": 404, "msg": "没有这一页。", "data": None})
        self.send(200, {"code": 0, "msg": "ok", "data": self.page_data(book, pages, number)})

    def cover(self, book_id):
        book, _ = find_book(book_id)
        if not book:
            return self.send(404, {"code": 404, "msg": "no cover"})
        light = [min(255, c + 90) for c in book["color"]]
        self.send(200, png(150, 200, book["color"], [(15, 40, 135, 90, light), (15, 150, 135, 160, light)]), "image/png")

    def page_image(self, book_id, number):
        book, pages = find_book(book_id)
        if not book or not number.isdigit() or not 1 <= int(number) <= len(pages):
            return self.send(404, {"code": 404, "msg": "no page"})
        width, height = 600, 800
        rects = [(0, 0, width, 40, book["color"])]
        rects += [(int(s["x1"] * width), int(s["y1"] * height), int(s["x2"] * width), int(s["y2"] * height), [225, 236, 250])
                  for s in pages[int(number) - 1]["hotspots"]]
        self.send(200, png(width, height, [255, 253, 246], rects), "image/png")

    def audio(self, book_id, name):
        book, pages = find_book(book_id)
        try:
            number, index = (int(x) for x in name.split("-"))
            spot = pages[number - 1]["hotspots"][index]
        except (TypeError, ValueError, IndexError):
            return self.send(404, {"code": 404, "msg": "no audio"})
        if not spot["seconds"]:
            return self.send(404, {"code": 404, "msg": "no audio"})
        self.send(200, wav(spot["seconds"], 330 + 110 * index), "audio/wav")

    # video server
    def video_list(self, args):
        key = "%s-%s-%s" % (args.get("grade"), args.get("subject"), args.get("version"))
        videos = load("videos.json")["lists"].get(key)
        if videos is None:
            return self.send(200, {"error": "该分类暂无视频资源。", "data": ""})
        encoded = base64.b64encode(json.dumps({"list": videos}, ensure_ascii=False).encode("utf-8")).decode("ascii")
        self.send(200, {"error": None, "data": encoded})

    def find_video(self, video_id):
        for videos in load("videos.json")["lists"].values():
            for video in videos:
                if video["id"] == video_id:
                    return video
        return None

    def episodes(self, args):
        video = self.find_video(args.get("id", ""))
        if not video:
            return self.send(404, b"<html><body>not found</body></html>", "text/html; charset=utf-8")
        vip_from = load("videos.json").get("vipFrom", 0)
        items = "".join('<li class="episode-item" data-id="%s-%d" data-vip="%d"><span class="episode-title">%s</span></li>\n'
                        % (video["id"], n, 1 if vip_from and n >= vip_from else 0, html.escape("第%d集" % n))
                        for n in range(1, video["count"] + 1))
        page = '<html><body><h1>%s</h1><ul class="episode-list">\n%s</ul></body></html>' % (html.escape(video["title"]), items)
        self.send(200, page.encode("utf-8"), "text/html; charset=utf-8")

    def play(self, args):
        episode = args.get("id", "")
        video = self.find_video(episode.rsplit("-", 1)[0])
        if not video or not episode.rsplit("-", 1)[-1].isdigit() or not 1 <= int(episode.rsplit("-", 1)[-1]) <= video["count"]:
            return self.send(200, {"success": False, "msg": "没有这一集。", "data": None})
        if episode in load("videos.json").get("refusedEpisodes", []):
            return self.send(200, {"success": False, "msg": "该集暂不能播放：版权方要求下架。", "data": None})
        self.send(200, {"success": True, "msg": "", "data": {"url": self.base() + "/media/%s.mp4" % episode,
                                                             "m3u8": self.base() + "/media/%s.m3u8" % episode}})


def main():
    global DATA
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--data", default=DATA)
    options = parser.parse_args()
    DATA = options.data
    ThreadingHTTPServer(("", options.port), Handler).serve_forever()


if __name__ == "__main__":
    main()
