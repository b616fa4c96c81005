namespace Solsarel.Core.Configuration;

/// <summary>
/// One section of the application settings. Sections are written in ascending order.
/// </summary>
public interface IApplicationConfig
{
    int GetOrder();
}
