namespace Norvirex;

/// <summary>What POST /api/phone answers, echoed back so the browser can keep a transcript.</summary>
/// <param name="sentTo">The number as the caller gave it.</param>
/// <param name="via">sms or call.</param>
public sealed record PhoneSent(string sentTo, string via)
{
   /// <summary>True for a call, false for an SMS.</summary>
   public bool call =>
      via == "call";

   /// <summary>A send response from one parsed JSON payload, so SMS and call handle the same keys the same way.</summary>
   public static PhoneSent of(JObj j)
   {
      // An absent or empty via reads as sms, so a payload without the key still yields a send that
      // call reports as false.
      string via = j.text("via");
      // Only the exact text "call" counts as a call; any other non-empty via is kept as given and
      // treated as not a call.
      return new PhoneSent(j.text("sentTo"), via.Length == 0 ? "sms" : via);
   }
}

/// <summary>One row of GET /api/phone/devices, as the modal's device table draws it.</summary>
/// <param name="id">The trustedDevices row id.</param>
/// <param name="current">This browser's own sign-in.</param>
/// <param name="userAgent">Browser, OS, platform and device string this device last registered under.</param>
/// <param name="createdAt">First sign-in from it.</param>
/// <param name="lastUsedAt">Last sign-in or jot from it; "" if it registered but never signed in (legacy rows).</param>
/// <param name="until">When this device falls out of the trusted set.</param>
public sealed record TrustedDevice
{
   /// <summary>The trustedDevices row id.</summary>
   public string id { get; set; } = "";
   /// <summary>This browser's own sign-in.</summary>
   public bool current { get; set; }
   /// <summary>Browser, OS, platform and device string this device last registered under; "" if unreadable.</summary>
   public string userAgent { get; set; } = "";
   /// <summary>First sign-in from this browser.</summary>
   public string createdAt { get; set; } = "";
   /// <summary>Last sign-in or jot from this browser; "" if it registered but never signed in.</summary>
   public string lastUsedAt { get; set; } = "";
   /// <summary>When this device falls out of the trusted set.</summary>
   public string until { get; set; } = "";

   /// <summary>One row of GET /api/phone/devices, off its parsed payload.</summary>
   public static TrustedDevice of(JObj j)
   {
      // lastUsedAt is read with str while the other text fields use text, so a missing value on a
      // never-used legacy row is taken through its own accessor before it reaches the table.
      return new TrustedDevice
      {
         id = j.text("id"),
         current = j.@bool("current"),
         userAgent = j.text("userAgent"),
         createdAt = j.text("createdAt"),
         lastUsedAt = j.str("lastUsedAt"),
         until = j.text("until")
      };
   }
}

/// <summary>A document's own row out of the archive, for the year-end handoff.</summary>
/// <param name="bytes">The stored PDF.</param>
/// <param name="name">The name the archive row records.</param>
public sealed class DocPdf
{
   /// <summary>The stored PDF.</summary>
   public byte[] bytes { get; }

   /// <summary>The name the archive row records, and the download's name.</summary>
   public string name { get; }

   /// <param name="name">The name the archive row records.</param>
   /// <param name="bytes">The stored PDF.</param>
   public DocPdf(string name, byte[] bytes)
   {
      // The name is kept as the archive row gives it and also serves as the download's name, so
      // changing it here renames the file the user receives.
      this.name = name;
      // The array is held by reference, not copied, so a caller that writes into it afterwards
      // changes the PDF this object returns.
      this.bytes = bytes;
   }
}
