using Avalonia;

namespace Solsarel.M50.Desktop
{
    public partial class App : Application
    {
    }
}
