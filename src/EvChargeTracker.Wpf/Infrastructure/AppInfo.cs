namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>
/// Author and contact details in one place.
/// </summary>
public static class AppInfo
{
    public const string Author = "Jane Doe";
    public const string Handle = "jdoe";
    public const string Website = "https://www.jdoe.example";
    public const string WebsiteText = "www.jdoe.example";
    public const string Email = "info@jdoe.example";
}
