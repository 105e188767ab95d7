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
    /// Flattens a challan row for JSON, under the row's own names; the student's name goes out as
    /// name.
    /// </summary>
    internal static object ChallanJson(MonthlyBilling.ChallanListRow r) => new
    {
        id = r.id, challan_no = r.challan_no, issued_on = r.issued_on, due_on = r.due_on, valid_until = r.valid_until,
        amount_due = r.amount_due, late_fee = r.late_fee, status = r.status, state = r.state, closed_reason = r.closed_reason,
        snapshot_id = r.snapshot_id, family = r.family_id is not null, student_id = r.student_id, name = r.full_name,
        admission_no = r.admission_no, receipt_no = r.receipt_no, paid = r.paid, posting_date = r.posting_date,
        name_ur = r.full_name_ur, family_code = r.family_code,
    };
}
