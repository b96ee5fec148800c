using System.Windows;

namespace RalleLor
{
    public partial class App : Application
    {
    }
}
