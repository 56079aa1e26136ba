/*
 * Maps parsed JSON objects into two mutable records: a rental charge, which can carry a nested
 * RentalDoc, and an attached file's metadata. Each record's static of method reads one JObj field
 * by field, so the JSON key names are fixed here.
 */
namespace Norvirex
{
    public sealed record RentalCharge
    {
        /// <summary>
        /// String properties start as empty strings, so a record built without of holds no null
        /// text.
        /// </summary>
        public string id { get; set; } = "";
        public string kind { get; set; } = "";
        public string name { get; set; } = "";
        public decimal amount { get; set; }
        public decimal share { get; set; }
        public decimal due { get; set; }
        public string periodText { get; set; } = "";
        public string how { get; set; } = "";
        public bool monthly { get; set; }
        public string month { get; set; } = "";
        public string stoppedOn { get; set; } = "";
        public string fileName { get; set; } = "";
        public string fileType { get; set; } = "";
        public RentalDoc? doc { get; set; }

        public static RentalCharge of(JObj j) => new RentalCharge
        {
            id = j.text("id"), kind = j.text("kind"), name = j.text("name"),
            amount = j.money("amount"), share = j.money("share"), due = j.money("due"),
            periodText = j.text("periodText"), how = j.text("how"), monthly = j.@bool("monthly"),
            month = j.text("month"), stoppedOn = j.text("stoppedOn"),
            fileName = j.text("fileName"), fileType = j.text("fileType"),
            doc = j.obj("doc") is { } d ? RentalDoc.of(d) : null,
        };
    }

    public sealed record RentalFile
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string type { get; set; } = "";
        public int size { get; set; }

        public static RentalFile of(JObj j) => new RentalFile
        {
            id = j.text("id"), name = j.text("name"),
            type = j.text("contentType"), size = j.@int("size") ?? 0,
        };
    }
}
