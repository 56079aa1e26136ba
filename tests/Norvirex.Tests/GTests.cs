/*
 * Checks the client's shared helpers on fixed inputs: amount parsing, date display, cookie
 * handling and the open balance of documents.
 */
using Norvirex;
using Xunit;

namespace Norvirex.Tests;

public class GTests
{
    [Fact]
    public void AmountsParseAsTyped()
    {
        Assert.Equal("12.50", G.amountText("12,50"));
        Assert.Equal(12.50m, G.parseDecimal("12,50"));
        Assert.Equal(12.50m, G.parseDecimal("12.50"));
        Assert.Equal(1234.50m, G.parseDecimal("₪ 1,234.50"));
        // A comma before three digits is expected to read as a thousands separator (1234), while
        // before two digits (12,50) it is the decimal point.
        Assert.Equal(1234m, G.parseDecimal("1,234"));
        Assert.Null(G.parseDecimal(""));
        Assert.Null(G.parseDecimal("abc"));
        // A second separator of the same kind makes the text no amount at all.
        Assert.Null(G.parseDecimal("1.2.3"));
        Assert.Null(G.parseDecimal("12,50,1"));
    }

    [Fact]
    public void HebrewDates()
    {
        Assert.Equal("05/03/2025", G.heDate(LocalDate.of(2025, 3, 5)));
        Assert.Equal("05/03/2025", G.heDate("2025-03-05T10:00:00Z"));
        // Text that isn't a date is expected back unchanged.
        Assert.Equal("soon", G.heDate("soon"));
    }

    [Fact]
    public void CookiesKeepSessionAndTrustApart()
    {
        // The comma inside the Expires date must not split a cookie; only the one between the two
        // cookies does.
        var pieces = G.splitSetCookie("nvx_sess=abc; Path=/; Expires=Wed, 21 Oct 2026 07:28:00 GMT, nvx_trust=xyz; HttpOnly").ToList();
        Assert.Equal(2, pieces.Count);
        Assert.Equal(("nvx_sess", "abc"), G.parseSetCookie(pieces[0]));
        Assert.Equal(("nvx_trust", "xyz"), G.parseSetCookie(pieces[1]));
        Assert.False(G.isTrustCookie("nvx_sess"));
        Assert.True(G.isTrustCookie("nvx_trust"));
        // An empty value, as sent to clear a cookie, is expected to parse to null.
        Assert.Null(G.parseSetCookie("nvx_sess=; Max-Age=0"));
        Assert.Equal("nvx_sess=abc; nvx_trust=xyz", G.cookieHeader("abc", "xyz"));
        Assert.Equal("nvx_trust=xyz", G.cookieHeader(null, "xyz"));
        Assert.Null(G.cookieHeader(null, null));
    }

    [Fact]
    public void OpenBalanceOfIssuedDocuments()
    {
        var owed = new Doc { status = "issued", total = 118, paidTotal = 18, openAmount = 100 };
        Assert.Equal(100m, G.openBalance(owed));
        Assert.True(G.isOpen(owed));
        Assert.False(G.isOpen(owed with { status = "draft" }));
        Assert.False(G.isOpen(owed with { openAmount = 0 }));
        // A missing openAmount is expected to count as nothing owed.
        Assert.Equal(0m, G.openBalance(owed with { openAmount = null }));
    }
}
