/*
 * Holds a file's bytes and name, an optional MIME type, and outcome details: a count, a flag, and
 * lists of names and name–error pairs. Every value is set once in the constructor and exposed
 * through get-only properties.
 */
using System;
using System.Collections.Generic;

namespace Norvirex;

public sealed class HttpFile {
    public HttpFile(byte[] bytes, string name, string? mime = null, int emailed = 0, bool cut = false, IReadOnlyList<string>? failed = null, IReadOnlyList<(string name,string error)>? zipLeft = null) {
        this.bytes = bytes; this.name = name; this.mime = mime;
        this.emailed = emailed; this.cut = cut;
        // Null lists become empty arrays, so failed and zipLeft are never null for readers.
        this.failed = failed ?? Array.Empty<string>();
        this.zipLeft = zipLeft ?? Array.Empty<(string name,string error)>();
    }
    public byte[] bytes { get; }
    public string name { get; }
    public string? mime { get; }
    public int emailed { get; }
    public bool cut { get; }
    public IReadOnlyList<string> failed { get; }
    public IReadOnlyList<(string name,string error)> zipLeft { get; }
}
