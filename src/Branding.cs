namespace Talmemex;

/// <summary>The product's display name, in the current language.</summary>
internal static class Branding
{
    public static string ProductName => S.T("Orange");
}
