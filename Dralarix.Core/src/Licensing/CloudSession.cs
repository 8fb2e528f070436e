namespace Dralarix.Core.Licensing;

/// <summary>The signed-in cloud licence account, as the licence server reported it.</summary>
public class CloudSession
{
    public string Email { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public DateTime? SubscriptionEnd { get; set; }
    public int DaysRemaining { get; set; }
    public bool IsLoggedIn { get; set; }
    public bool RememberMe { get; set; }
    public DateTime? LastVerifiedAt { get; set; }
}
