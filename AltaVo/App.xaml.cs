using System.Windows;

namespace AltaVo
{
    public partial class App : Application
    {
    }
}
