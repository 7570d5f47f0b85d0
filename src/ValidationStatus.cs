/// <summary>
/// Outcomes a licence check records, from refusal and server timeout to expiry.
/// </summary>
internal enum ValidationStatus
{
    z5Q,
    Dw7,
    a8V,
    D8p,
    Invalid,
    Rejected,
    ServerTimeout,
    Expired,
    EvaluationExpired
}
