using System;
using System.Runtime.InteropServices;

namespace Norvirex;

// The second half of Mf (WinCamera.cs): opening a camera as a source reader that hands out RGB32
// frames, reading them, and the attribute calls both halves use. The COM methods are called
// through their vtable slots, numbered as in mfobjects.h, mfidl.h and mfreadwrite.h.
internal static unsafe partial class Mf
{
  // IMFAttributes (after IUnknown's three): GetUINT32 7, GetUINT64 8, GetAllocatedString 13,
  // SetUINT32 21, SetGUID 24, SetString 25. IMFMediaSource: Shutdown 12. IMFSourceReader:
  // SetStreamSelection 4, GetCurrentMediaType 6, SetCurrentMediaType 7, ReadSample 9.
  // IMFSample: ConvertToContiguousBuffer 41. IMFMediaBuffer: Lock 3, Unlock 4.
  private const uint READER_ERROR = 0x1, READER_END_OF_STREAM = 0x2;

  // The camera behind a symbolic link, with a reader on it set to RGB32 (the reader converts).
  public static (nint source, nint reader) open(string link)
  {
    start();
    nint source, reader;
    var attr = attributes(2);
    try
    {
      setGuid(attr, SOURCE_TYPE, SOURCE_TYPE_VIDCAP);
      var key = SYMBOLIC_LINK;
      fixed (char* s = link)
        check(((delegate* unmanaged[Stdcall]<nint, Guid*, char*, int>)slot(attr, 25))(attr, &key, s));
      check(MFCreateDeviceSource(attr, out source));
    }
    finally { Marshal.Release(attr); }
    var options = attributes(1);
    try
    {
      var key = ENABLE_VIDEO_PROCESSING;
      check(((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)slot(options, 21))(options, &key, 1));
      var hr = MFCreateSourceReaderFromMediaSource(source, options, out reader);
      if (hr < 0) { shutdown(source); Marshal.Release(source); check(hr); }
    }
    finally { Marshal.Release(options); }
    try
    {
      var select = (delegate* unmanaged[Stdcall]<nint, uint, int, int>)slot(reader, 4);
      check(select(reader, ALL_STREAMS, 0));
      check(select(reader, FIRST_VIDEO_STREAM, 1));
      check(MFCreateMediaType(out var type));
      try
      {
        setGuid(type, MT_MAJOR_TYPE, MEDIATYPE_VIDEO);
        setGuid(type, MT_SUBTYPE, FORMAT_RGB32);
        check(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)slot(reader, 7))(reader, FIRST_VIDEO_STREAM, 0, type));
      }
      finally { Marshal.Release(type); }
    }
    catch { close(source, reader); throw; }
    return (source, reader);
  }

  // The frame size the reader settled on; the row stride is kept for read, width × 4 when the
  // type does not say.
  public static (int width, int height) size(nint reader)
  {
    nint type;
    check(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)slot(reader, 6))(reader, FIRST_VIDEO_STREAM, &type));
    try
    {
      var key = MT_FRAME_SIZE;
      ulong packed;
      check(((delegate* unmanaged[Stdcall]<nint, Guid*, ulong*, int>)slot(type, 8))(type, &key, &packed));
      int width = (int)(packed >> 32), height = (int)(packed & 0xFFFFFFFF);
      key = MT_DEFAULT_STRIDE;
      uint s;
      stride = ((delegate* unmanaged[Stdcall]<nint, Guid*, uint*, int>)slot(type, 7))(type, &key, &s) >= 0 ? (int)s : width * 4;
      return (width, height);
    }
    finally { Marshal.Release(type); }
  }

  // The next frame as packed top-down BGRA rows, width × 4 bytes each; null when the reader
  // hands back no sample this time (a gap in the stream). An error or the stream's end throws.
  public static byte[]? read(nint reader, int w, int h)
  {
    uint index, flags;
    long time;
    nint sample;
    check(((delegate* unmanaged[Stdcall]<nint, uint, uint, uint*, uint*, long*, nint*, int>)slot(reader, 9))(
      reader, FIRST_VIDEO_STREAM, 0, &index, &flags, &time, &sample));
    if ((flags & (READER_ERROR | READER_END_OF_STREAM)) != 0)
    {
      if (sample != 0) Marshal.Release(sample);
      throw new InvalidOperationException("camera stream ended");
    }
    if (sample == 0) return null;
    try
    {
      nint buffer;
      check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)slot(sample, 41))(sample, &buffer));
      try
      {
        byte* data;
        uint max, length;
        check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)slot(buffer, 3))(buffer, &data, &max, &length));
        try
        {
          // A negative stride is a bottom-up image: the first row in memory is the last one shown.
          var step = Math.Abs(stride);
          if (length < (long)step * h || step < w * 4) return null;
          var pixels = new byte[w * 4 * h];
          fixed (byte* to = pixels)
            for (var y = 0; y < h; y++)
              Buffer.MemoryCopy(data + (long)(stride < 0 ? h - 1 - y : y) * step, to + (long)y * w * 4, w * 4, w * 4);
          return pixels;
        }
        finally { ((delegate* unmanaged[Stdcall]<nint, int>)slot(buffer, 4))(buffer); }
      }
      finally { Marshal.Release(buffer); }
    }
    finally { Marshal.Release(sample); }
  }

  // A string attribute, or null when the object does not hold it.
  public static string? getString(nint attrs, Guid key)
  {
    char* text;
    uint length;
    if (((delegate* unmanaged[Stdcall]<nint, Guid*, char**, uint*, int>)slot(attrs, 13))(attrs, &key, &text, &length) < 0) return null;
    try { return new string(text, 0, (int)length); }
    finally { Marshal.FreeCoTaskMem((nint)text); }
  }

  public static void setGuid(nint attrs, Guid key, Guid value) =>
    check(((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)slot(attrs, 24))(attrs, &key, &value));

  // IMFMediaSource::Shutdown; a source already shut down answers with an error that is of no use here.
  public static void shutdown(nint source) => ((delegate* unmanaged[Stdcall]<nint, int>)slot(source, 12))(source);
}
