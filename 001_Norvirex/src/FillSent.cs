namespace Norvirex;

/// <summary>What POST /api/justclaim answers once a document's list is on its way to the assistant's desk.</summary>
/// <param name="documentId">The taskId, or the financial year for a year-end just-claim.</param>
/// <param name="clientName">The abbreviated name, or the year-end pack's name.</param>
/// <param name="typeName">The document type's name, empty on a year-end just-claim.</param>
/// <param name="message">The wording the page sets in place of the Export button.</param>
public sealed record FillSent
{
   /// <summary>The taskId, or the financial year for a year-end just-claim.</summary>
   public string documentId { get; init; }

   /// <summary>The abbreviated name, or the year-end pack's name.</summary>
   public string clientName { get; init; }

   /// <summary>The document type's name, empty on a year-end just-claim.</summary>
   public string typeName { get; init; }

   /// <summary>The wording the page sets in place of the Export button.</summary>
   public string message { get; init; }

   /// <summary>Where the generated PDF ends up, when the response says.</summary>
   public string kind { get; set; }

   /// <summary>The generator's decision, such as EXPORTED, SKIPPED or SUSPECT; <c>""</c> when there is none.</summary>
   public string decision { get; set; }

   /// <summary>The filename the assistant's Program of Account version gave the PDF; <c>""</c> on any other outcome.</summary>
   public string decidedName { get; set; }

   /// <summary>The job number, on a run that paused for the assistant's remittance answer; <c>""</c> otherwise.</summary>
   public string number { get; set; }

   /// <param name="documentId">The taskId, or the financial year for a year-end just-claim.</param>
   /// <param name="clientName">The abbreviated name, or the year-end pack's name.</param>
   /// <param name="typeName">The document type's name, empty on a year-end just-claim.</param>
   /// <param name="message">The wording the page sets in place of the Export button.</param>
   public FillSent(string documentId, string clientName, string typeName, string message)
   {
      // The four constructor values are the only ones Deconstruct returns; the extra fields are
      // set after construction and are left out of positional splitting.
      this.documentId = documentId;
      this.clientName = clientName;
      this.typeName = typeName;
      this.message = message;
      // The optional fields start as empty text rather than null, so the page can test for an
      // empty string on any outcome that does not fill them.
      this.kind = "";
      this.decision = "";
      this.decidedName = "";
      // number stays empty unless a paused run sets it, and kind, decision and decidedName keep
      // their empty value when the response does not carry them.
      this.number = "";
   }

   /// <summary>Splits the response into its four constructor values.</summary>
   public void Deconstruct(out string documentId, out string clientName, out string typeName, out string message)
   {
      // The order here must match the constructor's parameter order, or positional patterns would
      // bind the wrong strings.
      documentId = this.documentId;
      clientName = this.clientName;
      typeName = this.typeName;
      message = this.message;
   }
}
