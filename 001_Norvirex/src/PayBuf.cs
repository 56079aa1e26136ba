/*
 * Holds one payment form's fields as editable strings, plus flags. A new buffer starts as a
 * transfer dated today with every other text field blank. of(Payment) fills a buffer from a stored
 * payment and sets three of the flags. toJson writes the fields out as a JSON object, and of(JObj)
 * reads them back, falling back to the constructor's defaults where method or date is absent.
 */
namespace Norvirex
{
    // per-payment form buffer; toJson/of mirror it to/from JSON and fill it
    // from a saved payment.
    public sealed record PayBuf
    {
        /// <summary>
        /// The payment method key; a new buffer uses "transfer".
        /// </summary>
        public string method { get; set; }
        public string date { get; set; }
        public string amount { get; set; }
        public string bank { get; set; }
        public string branch { get; set; }
        public string account { get; set; }
        public string cheque { get; set; }
        public string chequeDue { get; set; }
        public string last4 { get; set; }
        public string brand { get; set; }
        public string installments { get; set; }
        public string reference { get; set; }
        /// <summary>
        /// Written to and read from JSON by toJson and of(JObj); of(Payment) sets it to true.
        /// </summary>
        public bool touched { get; set; }
        public bool acctFilled { get; set; }
        public bool picked { get; set; }
        /// <summary>
        /// Neither toJson nor either of() factory sets or writes this flag, so it stays false
        /// unless a caller sets it.
        /// </summary>
        public bool suggested { get; set; }

        public PayBuf()
        {
            method = "transfer";
            // The default date is today's date, written as text.
            date = G.today().toString();
            amount = "";
            bank = "";
            branch = "";
            account = "";
            cheque = "";
            chequeDue = "";
            last4 = "";
            brand = "";
            installments = "";
            reference = "";
        }

        public JObj toJson()
        {
            return JsonText.obj(
                ("method", method),
                ("date", date),
                ("amount", amount),
                ("bank", bank),
                ("branch", branch),
                ("account", account),
                ("cheque", cheque),
                ("chequeDue", chequeDue),
                ("last4", last4),
                ("brand", brand),
                ("installments", installments),
                ("reference", reference),
                ("touched", touched),
                ("acctFilled", acctFilled),
                ("picked", picked)
            );
        }

        public static PayBuf of(Payment p)
        {
            PayBuf buf = new PayBuf();
            buf.method = p.methodKey;
            buf.date = p.paidDate;
            // The stored amount goes through G.editable so it becomes form text rather than a
            // number.
            buf.amount = G.editable(p.amount);
            buf.bank = p.bankCode;
            buf.branch = p.branchCode;
            buf.account = p.accountNumber;
            buf.cheque = p.chequeNumber;
            buf.chequeDue = p.chequeDue;
            buf.last4 = p.cardLast4;
            buf.brand = p.cardBrand;
            // A zero or negative count leaves the field blank rather than showing "0": 3 becomes
            // "3", while 0 becomes "".
            if (p.installments > 0)
            {
                // Invariant culture keeps the digits the same whatever the machine's locale is.
                buf.installments = p.installments.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                buf.installments = "";
            }
            buf.reference = p.reference;
            // A buffer built from a saved payment counts as already touched, account-filled and
            // picked.
            buf.touched = true;
            buf.acctFilled = true;
            buf.picked = true;
            return buf;
        }

        public static PayBuf of(JObj j)
        {
            PayBuf buf = new PayBuf();
            // When a key is missing, method and date use the same defaults as the constructor.
            buf.method = j.str("method") ?? "transfer";
            buf.date = j.str("date") ?? G.today().toString();
            buf.amount = j.text("amount");
            buf.bank = j.text("bank");
            buf.branch = j.text("branch");
            buf.account = j.text("account");
            buf.cheque = j.text("cheque");
            buf.chequeDue = j.text("chequeDue");
            buf.last4 = j.text("last4");
            buf.brand = j.text("brand");
            buf.installments = j.text("installments");
            buf.reference = j.text("reference");
            // The @ prefix is needed because bool is a C# keyword.
            buf.touched = j.@bool("touched");
            buf.acctFilled = j.@bool("acctFilled");
            buf.picked = j.@bool("picked");
            return buf;
        }
    }
}
