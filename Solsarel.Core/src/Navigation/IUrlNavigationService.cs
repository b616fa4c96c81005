namespace Solsarel.Core.Navigation;

/// <summary>
/// Navigation by URL of the form "workspace/target".
/// </summary>
public interface IUrlNavigationService
{
    /// <summary>
    /// The URL shown now, or an empty string.
    /// </summary>
    string GetCurrentUrl();

    /// <summary>
    /// The last URL shown that is not ignored, or an empty string.
    /// </summary>
    string GetLastUrl();

    Task NavigateToUrl(string url);
}
