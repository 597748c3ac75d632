using System.Windows.Media;
using ValriNor.Providers;

namespace ValriNor.Views;

/// <summary>Which account action the card finished.</summary>
public enum SignedOutAccountKind { SignIn, SignOut }

/// <summary>Where a billing line is shown: the signed-in card, or while the account is being read.</summary>
public enum BillingStatusTarget { Account, Synchronizing }

/// <summary>The account card's billing line.</summary>
public static class BillingPresentation
{
    public static string StatusText(BillingUsage usage, BillingStatusTarget target) =>
        target == BillingStatusTarget.Synchronizing ? "Checking your plan…"
        : !usage.Paid ? "No active plan"
        : usage.IncludedMinutes is { } included ? $"{usage.UsedMinutes:0} of {included:0} minutes used"
        : $"{usage.UsedMinutes:0} minutes used";
}

/// <summary>The card's line for a suspended account.</summary>
public static class AccountDisplayPolicy
{
    public static string SuspensionText(string? plan, bool canManageBilling) =>
        (plan is { Length: > 0 } ? $"Your {plan} plan is inactive." : "Your plan is inactive.")
        + (canManageBilling ? " Manage billing to continue." : "");
}

/// <summary>The letter the account avatar shows.</summary>
public static class ProductIdentity
{
    public static string CardInitial(string? email) =>
        email is { Length: > 0 } ? email[..1].ToUpperInvariant() : "";
}

/// <summary>The avatar's person outline, drawn only while no email gives an initial.</summary>
public static class AccountGeometry
{
    private static readonly Geometry Person = Geometry.Parse(
        "M8,8 A3.5,3.5 0 1 0 8,1 A3.5,3.5 0 1 0 8,8 Z M1,15 C1,11.5 4,10 8,10 C12,10 15,11.5 15,15 Z");

    public static Geometry PersonSymbol(AccountState state) =>
        state.Email is { Length: > 0 } ? Geometry.Empty : Person;
}
