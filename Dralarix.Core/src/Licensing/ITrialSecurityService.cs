namespace Dralarix.Core.Licensing;

/// <summary>
/// حماية الفترة التجريبية.
/// </summary>
public interface ITrialSecurityService
{
    /// <summary>يقيّم حالة التجربة.</summary>
    TrialResult Evaluate();

    /// <summary>يبدأ التجربة أو يتابعها.</summary>
    TrialResult StartOrContinue();
}

/// <summary>
/// Results of trial checks.
/// </summary>
public enum TrialStatus
{
    NotStarted,
    Active,
    Expired,
    Blocked,
}
