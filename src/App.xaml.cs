using System.Windows;

namespace ServerDiagnostics
{
    public partial class App : Application
    {
    }
}
