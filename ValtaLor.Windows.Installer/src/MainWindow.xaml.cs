/*
 * Shows the installer window, bound to a new MainViewModel that holds its state and Install
 * command.
 */
using System.Windows;
using ValtaLor.Windows.Installer.ViewModels;

namespace ValtaLor.Windows.Installer
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }
    }
}
