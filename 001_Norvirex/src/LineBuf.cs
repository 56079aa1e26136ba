namespace Norvirex
{
    // per-line form buffer of the document editor; toJson/of mirror it to/from JSON and fill it
    // from a saved line.
    public sealed record LineBuf
    {
        public string desc { get; set; } = "";
        public string qty { get; set; } = "";
        public string price { get; set; } = "";
        public string disc { get; set; } = "";
        public string vat { get; set; } = "standard";
        public string unit { get; set; } = "";
        public string sku { get; set; } = "";
        /// <summary>
        /// The price as typed includes vat.
        /// </summary>
        public bool incVat { get; set; }
        /// <summary>
        /// The catalog's own price was taken as it is, with no vat worked in or out of it; false
        /// too when the price did not come from the catalog.
        /// </summary>
        public bool exact { get; set; }

        /// <summary>
        /// The typed price as an amount the number parser reads (a decimal comma becomes a point).
        /// </summary>
        public string priceText => G.amountText(price);

        /// <summary>
        /// Every field is written, each key matching the name that of(JObj) reads back.
        /// </summary>
        public JObj toJson()
        {
            return JsonText.obj(
                ("desc", desc),
                ("qty", qty),
                ("price", price),
                ("disc", disc),
                ("vat", vat),
                ("unit", unit),
                ("sku", sku),
                ("incVat", incVat),
                ("exact", exact)
            );
        }

        public static LineBuf of(Line l)
        {
            LineBuf buf = new LineBuf();
            buf.desc = l.description;
            buf.qty = G.editable(l.quantity);
            // A line priced with vat shows the price it was typed with, not the net.
            buf.price = G.editable(l.grossUnitPrice ?? l.unitPrice);
            // No discount shows as an empty field rather than "0".
            buf.disc = l.discountPct == 0 ? "" : G.editable(l.discountPct);
            buf.vat = l.vatKind;
            buf.unit = l.unit;
            buf.sku = l.catalogKey;
            buf.incVat = l.grossUnitPrice != null;
            return buf;
        }

        public static LineBuf of(JObj j)
        {
            LineBuf buf = new LineBuf();
            buf.desc = j.text("desc");
            buf.qty = j.text("qty");
            buf.price = j.text("price");
            buf.disc = j.text("disc");
            // The vat kind falls back to the constructor default when the key is absent.
            buf.vat = j.str("vat") ?? "standard";
            buf.unit = j.text("unit");
            buf.sku = j.text("sku");
            buf.incVat = j.@bool("incVat");
            buf.exact = j.@bool("exact");
            return buf;
        }
    }
}
