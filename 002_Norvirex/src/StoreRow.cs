using System.Collections.Generic;

namespace Norvirex;

/// <summary>One row of the store list: the configured identity, the per-store settings,
/// the creation day, and the live totals.</summary>
internal sealed record StoreRow(
    string id,                // the store's key
    string name,              // what the user calls it
    string addr,              // where it lives
    string since,             // the day the store was added — the row's grey second line
    int orders,               // the store's order count
    int documents,            // receipts + invoices + credit notes
    bool sendEmail,           // private email copy per sale
    bool creditRefunds,       // issue credit notes for refunds
    string brandId,           // the brand this store posts under
    IReadOnlyList<string> notes); // the store's notes, in order
