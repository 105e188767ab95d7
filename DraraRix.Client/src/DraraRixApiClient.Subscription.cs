using System.Net.Http.Json;

namespace DraraRix.Client;

/// <summary>طلب التحويل إلى باقة أعلى مُنتظِر موافقة الإدارة.</summary>
/// <param name="Id">مُعرّف الطلب.</param>
/// <param name="PlanCode">الباقة المطلوبة.</param>
/// <param name="Cycle">دورة الباقة المطلوبة.</param>
/// <param name="Note">ملاحظة من الطالب.</param>
/// <param name="CouponCode">رمز قسيمة اختيارية تُطبّق عند الموافقة.</param>
/// <param name="CreatedAt">وقت الطلب.</param>
public sealed record PlanChangeRequest(
    string? Id, string? PlanCode, string? Cycle, string? Note, string? CouponCode, DateTimeOffset? CreatedAt);

/// <summary>فاتورة اشتراك.</summary>
/// <param name="Id">مُعرّف الفاتورة.</param>
/// <param name="Number">رقم الفاتورة لعرضه للمستخدم.</param>
/// <param name="PlanCode">الباقة.</param>
/// <param name="Cycle">الدورة.</param>
/// <param name="PeriodFrom">بداية فترة الفاتورة.</param>
/// <param name="PeriodTo">نهاية فترة الفاتورة.</param>
/// <param name="Amount">المستحق بعد الخصم.</param>
/// <param name="ListAmount">السعر قبل الخصم.</param>
/// <param name="Discount">مبلغ الخصم.</param>
/// <param name="CouponCode">رمز القسيمة المُطبّق.</param>
/// <param name="Status">حالة الفاتورة.</param>
/// <param name="DueOn">تاريخ الاستحقاق.</param>
/// <param name="SubmittedReference">المرجع المُدخل بعد التحويل.</param>
/// <param name="SubmittedAt">وقت تقديم المرجع.</param>
/// <param name="PaidAt">وقت السداد.</param>
/// <param name="Note">ملاحظة.</param>
/// <param name="AddonCode">الإضافة المدفوعة إن كانت الفاتورة لإضافة.</param>
public sealed record SubscriptionInvoice(
    string? Id, string? Number, string? PlanCode, string? Cycle,
    DateTime PeriodFrom, DateTime PeriodTo, decimal Amount, decimal? ListAmount,
    decimal Discount, string? CouponCode, string? Status, DateTime DueOn,
    string? SubmittedReference, DateTimeOffset? SubmittedAt, DateTimeOffset? PaidAt, string? Note,
    string? AddonCode = null);
