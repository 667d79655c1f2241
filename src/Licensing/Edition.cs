namespace DeskPals.App.Licensing;

/// <summary>What one payment buys, set in one place.</summary>
public static class Edition
{
    /// <summary>The Freemius product and plan: the checkout sells them and LicenseService accepts only them.</summary>
    public const string ProductId = "YOUR_PRODUCT_ID";
    public const string PlanId = "YOUR_PLAN_ID";
    public const string BuyUrl = "https://checkout.freemius.com/app/" + ProductId + "/plan/" + PlanId + "/licenses/3/";
    public const string PrivacyUrl = "https://product-site.example/privacy";
    public const string TermsUrl = "https://product-site.example/terms";
    public const string RefundsUrl = "https://product-site.example/refunds";
    public const string Price   = "$4.99";
    public const string Terms   = "One payment, no subscription. A key works on up to 3 PCs.";

    public const string SiteUrl = "https://site.example";

    /// <summary>
    /// Held in memory only. Set raises Changed only when the value actually changes.
    /// </summary>
    public static bool IsFull { get; private set; }
    public static event Action? Changed;

    public static void Set(bool full)
    {
        if (IsFull == full) return;
        IsFull = full;
        Changed?.Invoke();
    }

    /// <summary>The two this person can always have, and every one once paid.</summary>
    public static readonly string[] FreePals = ["Nerd", "Trolly"];
    /// <summary>
    /// Names are compared in their canonical form, so a name Canonical maps to null is free only in
    /// the full edition.
    /// </summary>
    public static bool PalIsFree(string name) =>
        IsFull || FreePals.Contains(Pals.PalCatalog.Canonical(name) ?? "", StringComparer.OrdinalIgnoreCase);
}
