using DraraRix.Core;
using DraraRix.Core.Academics;
using DraraRix.Core.Accounts;
using DraraRix.Core.Data;
using Xunit;

namespace DraraRix.Tests.Core;

/// <summary>The books on PostgreSQL: a new school made by the provisioner, its owner signed in on the app role.</summary>
public sealed class BooksTests
{
    static async Task<CampusSession> SchoolAsync() => (await TestSchools.NewAsync("Books")).Db;

    static string Today => SchoolDates.Ymd(Clock.Today());

    [Fact]
    public async Task A_voucher_balances_moves_the_cash_book_and_its_void_moves_it_back()
    {
        await using var db = await SchoolAsync();
        var books = new Books(db);
        var day = Clock.Today();
        var head = await books.SaveHeadAsync(null, "expense", "Electricity", true);
        var before = (await books.BookAsync("cash", day, day)).closing;

        var v = await books.RecordAsync("expense", new Books.VoucherInput(head, "cash", Today, "1,250.50", "WAPDA"));
        var book = await books.BookAsync("cash", day, day);
        Assert.Equal(before - 1250.50m, book.closing);
        Assert.Contains(book.lines, l => l.id == v.id && l.@out == 1250.50m);
        Assert.Equal(0m, await db.ScalarAsync<decimal>(
            "SELECT sum(debit - credit) FROM voucher_lines WHERE voucher_id = @id", new { id = v.id }));
        var rent = await books.SaveHeadAsync(null, "income", "Hall rent", true);
        await books.RecordAsync("income", new Books.VoucherInput(rent, "bank", Today, "5000", "Wedding hall"));
        var statement = await books.StatementAsync(day, day);
        Assert.Equal((5000m, 1250.50m, 3749.50m), (statement.other_total, statement.expense_total, statement.surplus));

        await books.VoidAsync(v.id, "entered twice");
        Assert.Equal(before, (await books.BookAsync("cash", day, day)).closing);
        Assert.Equal("voided", (await books.VoucherAsync(v.id)).status);
    }

    [Fact]
    public async Task A_zero_voucher_and_a_hand_void_of_a_system_voucher_are_refused()
    {
        await using var db = await SchoolAsync();
        var books = new Books(db);
        var head = await books.SaveHeadAsync(null, "expense", "Stationery", true);
        var zero = await Assert.ThrowsAsync<DomainError>(() =>
            books.RecordAsync("expense", new Books.VoucherInput(head, "cash", Today, "0")));
        Assert.Equal("invalid", zero.Code);

        var asset = await books.PostSystemAsync("fixed_assets", "bank", Clock.Today(), 500m, "Dell", "Fixed asset bought");
        var refused = await Assert.ThrowsAsync<DomainError>(() => books.VoidAsync(asset, "not from here"));
        Assert.Equal("system_voucher", refused.Code);
    }

    [Fact]
    public async Task A_salary_run_posts_cash_and_bank_pay_into_the_books()
    {
        await using var db = await SchoolAsync();
        var books = new Books(db);
        var day = Clock.Today();
        var run = Guid.NewGuid();
        await db.ExecuteAsync("""
            INSERT INTO payroll_runs (id, tenant_id, campus_id, month, status) VALUES (@run, @t, @c, @day::date, 'approved');
            WITH s AS (INSERT INTO staff (tenant_id, campus_id, full_name, account_no) VALUES (@t, @c, 'Ayesha', ''), (@t, @c, 'Bilal', 'PK00123') RETURNING id, full_name)
            INSERT INTO payslips (tenant_id, staff_id, run_id, net) SELECT @t, s.id, @run, CASE s.full_name WHEN 'Ayesha' THEN 30000 ELSE 45000 END FROM s
            """, new { run, t = db.Tenant, c = db.Campus, day = Today });

        await books.PostSalariesAsync(run, db.Campus, day, day);

        Assert.Contains((await books.BookAsync("cash", day, day)).lines, l => l.@out == 30000m);
        Assert.Contains((await books.BookAsync("bank", day, day)).lines, l => l.@out == 45000m);
        Assert.Equal(75000m, (await books.StatementAsync(day, day)).expense_total);
    }

    [Fact]
    public async Task A_secret_named_in_PascalCase_is_redacted_in_the_audit_log()
    {
        await using var db = await SchoolAsync();
        var id = Guid.NewGuid();
        await new Audit(db).RecordAsync("test.secret", "user", id, null, new { Password = "hunter2-x", ApiKey = "key-123", Name = "kept" });
        var details = await db.ScalarAsync<string>("SELECT details::text FROM audit_log WHERE subject_id = @id", new { id });
        Assert.DoesNotContain("hunter2-x", details);
        Assert.DoesNotContain("key-123", details);
        Assert.Contains("kept", details);
    }
}
