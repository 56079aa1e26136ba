/*
 * Edits a BankParts record through three digit-only fields and an IBAN field, holding the latest
 * record in the parts field. Each edit builds a new record with a with-expression, stores it, and
 * calls onChange only when it differs from the stored one. Assigning Parts pushes a record back
 * into the fields.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace Norvirex;

public sealed class MBankFields : StackPanel
{
    BankParts parts;
    readonly Action<BankParts> onChange;
    readonly SetFloatField code;
    readonly SetFloatField branch;
    readonly SetFloatField account;
    readonly SetFloatField iban;

    public MBankFields(BankParts parts, Action<BankParts> onChange)
    {
        this.parts = parts;
        this.onChange = onChange;
        Spacing = 16;
        code = digits("מספר בנק", parts.code, 3, (p, v) => p with { code = v });
        branch = digits("מספר סניף", parts.branch, 4, (p, v) => p with { branch = v });
        account = digits("מספר חשבון", parts.account, 13, (p, v) => p with { account = v });
        iban = new("IBAN", parts.iban, changed: () =>
        {
            // The trimmed text is compared, so edits that only add surrounding whitespace fire
            // nothing.
            if (iban.Text.trim() == this.parts.iban) return;
            var m = this.parts with { iban = iban.Text.trim() };
            this.parts = m;
            this.onChange(m);
        }, height: 42);
        Children.Add(Ui.Fill(SettingsMac.Columns("92,8,92,8,*", code, branch, account)));
        Children.Add(iban);
        Ui.Fill(this);
    }

    SetFloatField digits(string label, string text, int max, Func<BankParts, string, BankParts> put)
    {
        // The filter keeps numeric characters and cuts them to max, so "12a345" with max 3 becomes
        // "123".
        var f = new SetFloatField(label, text, filter: v => new string(v.Where(char.IsNumber).Take(max).ToArray()));
        f.changed += v =>
        {
            var m = put(parts, v);
            // Record equality compares values, so an edit that yields the same text returns early.
            if (m == parts) return;
            parts = m;
            onChange(m);
        };
        return f;
    }

    public BankParts Parts
    {
        get => parts;
        set
        {
            // This must be read before parts is overwritten. Only the IBAN text is rewritten
            // conditionally; the digit fields are always reassigned.
            var ib = value.iban != parts.iban;
            parts = value;
            code.Text = value.code;
            branch.Text = value.branch;
            account.Text = value.account;
            if (ib) iban.Text = value.iban;
        }
    }
}
