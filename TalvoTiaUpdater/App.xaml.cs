using System.Windows;

namespace TalvoTiaUpdater
{
    public partial class App : Application
    {
    }
}
