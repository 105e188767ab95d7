using System.Text.RegularExpressions;
using DraraRix.Core.Data;

namespace DraraRix.Core.Access;

/// <summary>
/// How someone is found at sign-in, and how a mobile number is written.
///
/// An email address must look like one and is kept trimmed and lower-cased.
/// A mobile number is read in 92XXXXXXXXXX form, so the same number is
/// recognised however it was written.
/// </summary>
public static partial class LoginIdentifier
{
    // Deliberately not a perfect RFC parser; "is this a login the school
    // typed" is the question, and the unique index settles the rest.
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailShape();

    /// <summary>
    /// Any ASCII letter or @ disqualifies a mobile; letters outside A-Z are stripped as non-digits
    /// instead.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z@]")]
    private static partial Regex LettersOrAt();

    [GeneratedRegex(@"\D")]
    private static partial Regex NonDigits();

    /// <summary>The trimmed, lower-cased email, or null when this is not one.</summary>
    public static string Email(string raw)
    {
        // A null raw is read as empty and fails the shape check, so it returns null, not an
        // exception.
        var e = (raw ?? "").Trim();
        return EmailShape().IsMatch(e) ? e.ToLowerInvariant() : null;
    }

    /// <summary>92XXXXXXXXXX, or null when this is not a mobile number.</summary>
    public static string Mobile(string raw)
    {
        // The old login box accepted an email OR a phone in one field, and a
        // right-shaped email can hold 12 digits past its @ (boost12345678@gmail.com),
        // which the digit rules below would dress up as a number and file as a
        // phone login, splitting one sign-in into two ways to that account.
        // Any @ or letter makes this an email or a typo; neither is a mobile.
        if (raw is null || LettersOrAt().IsMatch(raw)) return null;
        // Every separator is dropped, so 0300-1234567, (0300) 1234567 and 0300 1234567 reduce to
        // the same digits.
        var d = NonDigits().Replace(raw, "");
        // 0092 becomes 92; 03001234567 (11 digits) becomes 923001234567; 3001234567 (10 digits)
        // becomes 923001234567. Other forms pass through unchanged.
        if (d.StartsWith("0092", StringComparison.Ordinal)) d = d[2..];
        else if (d.StartsWith("03", StringComparison.Ordinal) && d.Length == 11) d = "92" + d[1..];
        else if (d.StartsWith('3') && d.Length == 10) d = "92" + d;
        // ITU E.164: no number worth keying is shorter than a US one
        // (10) or longer than 15. Below that is a typo for sure, and
        // three or four digits checks nothing.
        return d.Length is < 10 or > 15 ? null : d;
    }

    /// <summary>0300-1234567: the form staff are used to, from the form it is kept in.</summary>
    public static string Display(string raw)
    {
        // Only 92 followed by 3 and 12 digits in all gets the local 0300-1234567 form; e.g.
        // 923001234567 gives 0300-1234567. Any other number shows as +digits.
        var m = Mobile(raw);
        return m is null ? raw : m.Length == 12 && m.StartsWith("923", StringComparison.Ordinal)
            ? "0" + m[2..5] + "-" + m[5..]
            : "+" + m;
    }

    /// <summary>What to show for somebody's sign-in: whatever they are keyed by.</summary>
    public static string Shown(string email, string phone, string username) =>
        Email(email) ?? (Mobile(phone) is null ? null : Display(phone)) ?? username;

    /// <summary>A create or an edit, cleaned once.</summary>
    public static Contact Clean(string email, string phone, string legacyUsername = null)
    {
        // Blank and whitespace-only inputs are both treated as absent.
        var e = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        var p = string.IsNullOrWhiteSpace(phone) ? null : phone.Trim();
        // An account from before these columns carried its email or number
        // in username.
        if (e is null && p is null && !string.IsNullOrWhiteSpace(legacyUsername))
        {
            // The legacy username is used only when neither email nor phone was given; an @ files
            // it as an email even when it is malformed, so it then fails as bad_email.
            var l = legacyUsername.Trim();
            if (l.Contains('@')) e = l;
            else if (Mobile(l) is not null) p = l;
        }
        // Email is checked before phone, so a request wrong on both reports the email.
        if (e is not null && Email(e) is null)
            throw new DomainError("bad_email", "Enter a valid email address.", 422);
        if (p is not null && Mobile(p) is null)
            throw new DomainError("bad_mobile", "Enter a valid mobile number (for example 0300-1234567).", 422);
        if (e is null && p is null)
            throw new DomainError("contact_required", "Give an email or a mobile number (at least one).", 422);
        // The email is stored normalised, but the phone keeps the form it was typed in; Mobile
        // normalises it wherever it is compared.
        return new Contact(e is null ? null : Email(e), p);
    }

    /// <summary>Neither the email nor the mobile number is used by another sign-in.</summary>
    public static async Task AssertFreeAsync(CampusSession db, Contact c, Guid? except = null, Contact before = null)
    {
        // An edit is checked only for what actually changes.
        var e = before is not null && Email(before.Email) == Email(c.Email) ? null : c.Email;
        // An unchanged field is sent as null, so the database check skips it; a pure reformat of
        // the same number is not a change.
        var p = before is not null && Mobile(before.Phone) == Mobile(c.Phone) ? null : c.Phone;
        if (e is null && p is null) return;
        // except leaves the account being edited out of the check, so it does not clash with
        // itself.
        var taken = await db.ScalarAsync<string>("SELECT eb_login_taken(@e, @p, @x)", new { e, p, x = except });
        if (taken == "email")
            throw new DomainError("email_taken", "That email is already used by another sign-in.", 422);
        if (taken == "mobile")
            throw new DomainError("mobile_taken", "That mobile number is already used by another sign-in.", 422);
    }

    /// <summary>An email or mobile number is refused for an account that was never keyed by one.</summary>
    public static async Task AssertKeyedAsync(CampusSession db, Guid userId, Contact c)
    {
        // The stamped columns on the account answer it.
        var held = await db.FirstOrDefaultAsync<KeyRow>(
            "SELECT login_email, login_mobile FROM users WHERE id = @id", new { id = userId });
        // No row for the user also refuses, because held is null.
        if (c.Email is not null && held?.login_email is null)
            throw new DomainError("email_taken", "That email is already used by another sign-in.", 422);
        if (c.Phone is not null && held?.login_mobile is null)
            throw new DomainError("mobile_taken", "That mobile number is already used by another sign-in.", 422);
    }

    private sealed record KeyRow(string login_email, string login_mobile);

    public sealed record Contact(string Email, string Phone);
}
