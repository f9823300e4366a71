using System.Windows;

namespace LordaDor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opened as the startup window named by StartupUri in App.xaml.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
