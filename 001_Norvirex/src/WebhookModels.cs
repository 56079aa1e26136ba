/*
 * Turns parsed JSON into Google Drive state records: DriveStatus for one store and DocDrive for
 * one uploader. Each record has a static of that reads fields by name from a JObj and starts from
 * the defaults set on its properties. Fields the record may leave null are read with str, and
 * fields that always hold a string are read with text.
 */
namespace Norvirex;

// one store's Google Drive state — shape is the server's, unedited.
public sealed record DriveStatus {
  public bool configured { get; set; } = false;
  public string? status { get; set; }
  public string email { get; set; } = "";
  public string folderUrl { get; set; } = "";
  public int pending { get; set; } = 0;
  public int failed { get; set; } = 0;
  public int done { get; set; } = 0;
  public string? lastUploadAt { get; set; }
  public string? lastError { get; set; }
  public bool canConnect { get; set; } = false;
  // the chosen folder's name, and when it was set.
  public string folderName { get; set; } = "";
  public string? folderSetAt { get; set; }
  public string folderLost { get; set; } = "";
  public bool canPick { get; set; } = false;
  /// <summary>
  /// computed on each read and true only when status is exactly "active", so a null status or
  /// configured alone gives false.
  /// </summary>
  public bool connected => status == "active";

  /// <summary>
  /// counts missing from j become 0 through ?? 0, so pending, failed and done are never null.
  /// </summary>
  public static DriveStatus of(JObj j) => new() {
    configured = j.@bool("configured"), status = j.str("status"), email = j.text("email"),
    folderUrl = j.text("folderUrl"), pending = j.@int("pending") ?? 0, failed = j.@int("failed") ?? 0,
    done = j.@int("done") ?? 0, lastUploadAt = j.str("lastUploadAt"), lastError = j.str("lastError"),
    canConnect = j.@bool("canConnect"),
    folderName = j.text("folderName"), folderSetAt = j.str("folderSetAt"), folderLost = j.text("folderLost"),
    canPick = j.@bool("canPick")
  };
}

// one uploader's state.
public sealed record DocDrive(string state, string? at, string url, bool canConnect) {
  /// <summary>
  /// a missing state becomes "none", so state never holds null, while at may.
  /// </summary>
  public static DocDrive of(JObj j) => new(j.str("state") ?? "none", j.str("at"), j.text("url"), j.@bool("canConnect"));
}
