/*
 * Lists Windows capture devices through Media Foundation and reads frames from one of them on a
 * background thread. WinCamera.list returns an empty list off Windows or when enumeration throws,
 * and logs the error. CameraFeed opens a source and reader by symbolic link, reads the frame size,
 * and then starts a worker that stores each new frame under a lock and raises arrived. latest
 * gives callers the newest stored frame, and Dispose stops the worker before releasing the native
 * objects. Mf holds process-wide startup state, and start runs before device enumeration.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Norvirex;

/// <summary>
/// Pairs a display name with the symbolic link that CameraFeed opens.
/// </summary>
public sealed record CameraInfo(string name, string link);

public static class WinCamera
{
  // Every camera Media Foundation knows about, each addressed by the symbolic link it opens by.
  public static List<CameraInfo> list()
  {
    if (!OperatingSystem.IsWindows()) return [];
    try { return Mf.cameras(); }
    catch (Exception ex) { Links.log("cameras: " + ex.Message); return []; }
  }
}

// A live reader on one camera. The worker thread keeps the newest frame, copied out under a lock;
// callers pull the latest, never waiting on the next one to arrive.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class CameraFeed : IDisposable
{
  /// <summary>
  /// Guards frame between the worker thread and readers of latest.
  /// </summary>
  private readonly object gate = new();
  private nint source, reader;
  /// <summary>
  /// Volatile, so the worker loop sees the flag that Dispose sets from another thread.
  /// </summary>
  private volatile bool stopping;
  private System.Threading.Thread thread;
  private byte[] frame;
  private int width, height;

  public event Action arrived;

  public CameraFeed(string link)
  {
    (source, reader) = Mf.open(link);
    (width, height) = Mf.size(reader);
    // Width and height are read before the thread starts because run uses them on every read. As a
    // background thread, it doesn't keep the process alive.
    thread = new System.Threading.Thread(run) { IsBackground = true, Name = "Norvirex camera" };
    thread.Start();
  }

  // One frame at a time arrives and is copied aside; a failed read stops the worker.
  private void run()
  {
    while (!stopping)
    {
      byte[] pixels;
      try { pixels = Mf.read(reader, width, height); }
      catch (Exception ex) { Links.log("camera read: " + ex.Message); break; }
      // A null read stores nothing, raises no event, and the loop tries again.
      if (pixels is not null)
      {
        lock (gate) frame = pixels;
        // Raised on the worker thread, after the lock is released.
        arrived?.Invoke();
      }
    }
  }

  /// <summary>
  /// Null until the first frame arrives; the size is the one read when the feed was opened.
  /// </summary>
  public (byte[] bgra, int width, int height)? latest { get { lock (gate) return frame is null ? null : (frame, width, height); } }

  public void Dispose()
  {
    stopping = true;
    // Waits at most 1.5 seconds for the worker to leave its loop.
    thread?.Join(1500);
    Mf.close(source, reader);
    // Zeroing the handles makes a second Dispose pass zeros to close, which then skips both
    // releases.
    source = reader = nint.Zero;
  }
}

#region Media Foundation

// Just enough of mf/mfplat/mfreadwrite to enumerate the capture devices and pull BGRA frames.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static partial class Mf
{
  private static readonly Guid SOURCE_TYPE = new("c60ac5fe-252a-478f-a0ef-bc8fa5f7cad3");
  private static readonly Guid SOURCE_TYPE_VIDCAP = new("8ac3587a-4ae7-42d8-99e0-0a6013eef90f");
  private static readonly Guid FRIENDLY_NAME = new("60d0e559-52f8-4fa2-bbce-acdb34a8ec01");
  private static readonly Guid SYMBOLIC_LINK = new("58f0aad8-22bf-4f8a-bb3d-d2c4978c6e2f");
  private static readonly Guid ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
  private static readonly Guid MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
  private static readonly Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
  private static readonly Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
  private static readonly Guid MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
  private static readonly Guid MEDIATYPE_VIDEO = new("73646976-0000-0010-8000-00aa00389b71");
  private static readonly Guid FORMAT_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");

  private const uint FIRST_VIDEO_STREAM = 0xFFFFFFFC, ALL_STREAMS = 0xFFFFFFFE;
  /// <summary>
  /// Set only after MFStartup succeeds, so a failed startup throws and is retried on the next call.
  /// </summary>
  private static bool started;
  private static int stride;

  [DllImport("mfplat.dll")] private static extern int MFStartup(uint version, uint flags);
  [DllImport("mfplat.dll")] private static extern int MFCreateAttributes(out nint attributes, uint size);
  [DllImport("mfplat.dll")] private static extern int MFCreateMediaType(out nint type);
  [DllImport("mf.dll")] private static extern int MFEnumDeviceSources(nint attributes, out nint devices, out uint count);
  [DllImport("mf.dll")] private static extern int MFCreateDeviceSource(nint attributes, out nint source);
  [DllImport("mfreadwrite.dll")] private static extern int MFCreateSourceReaderFromMediaSource(nint source, nint attributes, out nint reader);

  // MF_VERSION 0x00020070 with a full startup, done once.
  private static void start()
  {
    if (started) return;
    check(MFStartup(0x00020070, 0));
    started = true;
  }

  /// <summary>
  /// A negative HRESULT means failure and is turned into the matching exception.
  /// </summary>
  private static void check(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }

  /// <summary>
  /// Reads entry i of a COM object's vtable: the object's first pointer is the table, and each
  /// entry is pointer-sized. Entry 3 on 64-bit is at byte offset 24.
  /// </summary>
  private static nint slot(nint obj, int i) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), i * IntPtr.Size);

  private static nint attributes(uint n)
  {
    check(MFCreateAttributes(out var attr, n));
    return attr;
  }

  /// <summary>
  /// Uses a one-entry attribute store to restrict enumeration to video capture sources. Each device
  /// pointer is read from the returned array and released after its name and link are read, and the
  /// array itself is then freed with CoTaskMem.
  /// </summary>
  public static List<CameraInfo> cameras()
  {
    start();
    var attr = attributes(1);
    try
    {
      setGuid(attr, SOURCE_TYPE, SOURCE_TYPE_VIDCAP);
      check(MFEnumDeviceSources(attr, out var devices, out var count));
      var list = new List<CameraInfo>();
      for (var i = 0; i < (long)count; i++)
      {
        var device = Marshal.ReadIntPtr(devices, i * IntPtr.Size);
        var name = getString(device, FRIENDLY_NAME);
        var link = getString(device, SYMBOLIC_LINK);
        // Devices without a link are skipped, and a blank name is replaced by a localized fallback
        // label.
        if (!string.IsNullOrEmpty(link)) list.Add(new CameraInfo(string.IsNullOrEmpty(name) ? I18n.t("מצלמה") : name, link));
        Marshal.Release(device);
      }
      Marshal.FreeCoTaskMem(devices);
      return list;
    }
    finally { Marshal.Release(attr); }
  }

  public static void close(nint source, nint reader)
  {
    if (reader != nint.Zero) Marshal.Release(reader);
    // The reader is released before the source, which is shut down before its own release; zero
    // handles are skipped.
    if (source != nint.Zero) { shutdown(source); Marshal.Release(source); }
  }
}

#endregion
