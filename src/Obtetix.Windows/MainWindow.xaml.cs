/*
 * Builds the main window and binds it to a new AppViewModel as its data context.
 */
using System.Windows;

namespace Obtetix.Windows;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new AppViewModel();
    }
}
