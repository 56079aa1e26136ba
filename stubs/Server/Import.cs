// A stand-in for the accounting server that lets the client's code run: moving data in from other
// software. Reading another program's files is a third party's work, so every file sent is kept as
// a backup and its batch is kept too, answered as failed with the reason; the batches, the kept
// backups, importing a kept backup again and removing it are served from what was sent.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Norvirex.Server;

public static class Import
{
    const string unread = "קריאת קבצים של תוכנות אחרות אינה זמינה בשרת הזה";

    public static void map(WebApplication app)
    {
        app.on("GET", "/api/import/sources", r => { _ = r.biz; return J.o(("sources", J.a([J.o(("source", "openformat"), ("name", "קובץ במבנה אחיד"), ("kind", "file"))]))); });
        app.on("POST", "/api/import/upload", upload);
        app.on("POST", "/api/import/backups/{id}/import", r =>
        {
            var kept = r.biz.find("import/backups", r["id"]) ?? throw new Fail(404, "not_found", "הגיבוי לא נמצא");
            return batch(r.biz, J.s(kept, "source"), J.s(kept, "id"));
        });
        app.on("DELETE", "/api/import/backups/{id}", r =>
        {
            var kept = r.biz.find("import/backups", r["id"]) ?? throw new Fail(404, "not_found", "הגיבוי לא נמצא");
            r.biz.col("import/backups").Remove(kept);
            r.biz.blobs.Remove("/api/import/backups/" + r["id"] + "/file");
            return null;
        });
    }

    /// <summary>Each file of the upload is kept as a backup; one batch stands for them all.</summary>
    static object? upload(Req r)
    {
        var b = r.biz;
        var source = r.q("source");
        var type = MediaTypeHeaderValue.Parse(r.http.Request.ContentType ?? "");
        var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(type.Boundary).Value ?? "", new MemoryStream(r.raw));
        string last = "";
        while (reader.ReadNextSectionAsync().GetAwaiter().GetResult() is { } part)
        {
            var name = ContentDispositionHeaderValue.TryParse(part.ContentDisposition, out var d) ? HeaderUtilities.RemoveQuotes(d.FileName).Value ?? "" : "";
            using var ms = new MemoryStream();
            part.Body.CopyTo(ms);
            var kept = Store.create(b, "import/backups", J.o(("name", name), ("size", (long)ms.Length), ("source", source),
                ("businesses", J.a([JsonValue.Create(J.s(b.info, "tradeName"))])),
                ("expiresAt", DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"))));
            b.blobs["/api/import/backups/" + J.s(kept, "id") + "/file"] = (ms.ToArray(), "application/octet-stream");
            last = J.s(kept, "id");
        }
        if (last.Length == 0) throw new Fail(400, "no_file", "לא נבחר קובץ");
        return batch(b, source, last);
    }

    /// <summary>The batch for a kept file: it could not be read here, and says why.</summary>
    static JsonObject batch(Biz b, string source, string backupId)
    {
        var x = Store.create(b, "import", J.o(("source", source), ("status", "failed"), ("error", unread), ("counts", J.o()),
            ("options", J.o(("inReports", false))), ("backupId", backupId)));
        return J.o(("import", x), ("review", J.o()), ("sourceName", ""));
    }
}
