/*
 * Window whose content comes from the XAML loaded by InitializeComponent.
 */
using System.Windows;

namespace ZMessage
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
