/*
 * A WPF window whose constructor only builds its XAML-defined content through InitializeComponent.
 */
using System.Windows;

namespace RalleLor
{
    public partial class HelpWindow : Window
    {
        public HelpWindow()
        {
            InitializeComponent();
        }
    }
}
