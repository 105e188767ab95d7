using DraraRix.Core;
using DraraRix.Core.Access;
using DraraRix.Core.Fees;
using DraraRix.Core.Onboarding;
using DraraRix.Core.Reports;
using Npgsql;

namespace DraraRix.Server.Api;

public static partial class ReportsEndpoints
{
    /// <summary>
    /// Flattens a challan row for JSON. The admission number goes out as code and the total as
    /// amount.
    /// </summary>
    static object ChallanJson(MonthlyBilling.ChallanListRow r) => new
    {
        id = r.Id, student = r.Student, code = r.Admission, cls = r.Cls, section = r.Section,
        parent = r.Parent, amount = r.Total, issuedAt = r.IssuedAt, due = r.Due, state = r.State,
        paid = r.Paid, paidAt = r.PaidAt, daysToPay = r.DaysToPay, daysLate = r.DaysLate, onTime = r.OnTime,
    };
}
