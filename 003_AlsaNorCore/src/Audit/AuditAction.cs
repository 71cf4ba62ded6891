namespace AlsaNor.Core.Audit;

/// <summary>
/// The closed vocabulary of <c>audit_log.action</c>. The column has no CHECK, so the writer refuses any
/// value not listed in <see cref="All"/>.
/// </summary>
public static class AuditAction
{
    public const string Login = "Login";
    public const string LoginFailed = "LoginFailed";
    public const string UserCreated = "UserCreated";
    public const string RoleChanged = "RoleChanged";
    public const string LockoutReset = "LockoutReset";
    public const string SettingChanged = "SettingChanged";
    public const string PriceChanged = "PriceChanged";
    public const string StockAdjusted = "StockAdjusted";
    public const string BatchOverridden = "BatchOverridden";
    public const string EmergencyModeUsed = "EmergencyModeUsed";
    public const string DiscountOverride = "DiscountOverride";
    public const string CustomerPaymentReversed = "CustomerPaymentReversed";
    public const string AttendanceManual = "AttendanceManual";

    /// <summary>Every action, in the order above.</summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Login, LoginFailed, UserCreated, RoleChanged, LockoutReset, SettingChanged,
        PriceChanged, StockAdjusted, BatchOverridden, EmergencyModeUsed, DiscountOverride,
        CustomerPaymentReversed, AttendanceManual,
    ];
}

/// <summary>The Arabic names of the <see cref="AuditAction"/> values, for the audit log screen.</summary>
public static class AuditActionLabels
{
    public static string LabelAr(string action) => action switch
    {
        AuditAction.Login => "تسجيل دخول",
        AuditAction.LoginFailed => "محاولة دخول فاشلة",
        AuditAction.UserCreated => "إنشاء مستخدم",
        AuditAction.RoleChanged => "تغيير صلاحية",
        AuditAction.LockoutReset => "فكّ قفل حساب",
        AuditAction.SettingChanged => "تغيير إعداد",
        AuditAction.PriceChanged => "تغيير سعر",
        AuditAction.StockAdjusted => "تعديل مخزون",
        AuditAction.BatchOverridden => "تجاوز ترتيب الدفعات",
        AuditAction.EmergencyModeUsed => "وضع الطوارئ",
        AuditAction.DiscountOverride => "تجاوز سقف الخصم",
        AuditAction.CustomerPaymentReversed => "عكس دفعة زبون",
        AuditAction.AttendanceManual => "تسجيل حضور يدوي",
        _ => action,
    };
}
