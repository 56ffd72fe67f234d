using System.Windows;
using LicenseUpdater.Models;

namespace LicenseUpdater;

public partial class MainWindow : Window
{
    public const string InstructionsLink = "https://licensing.example/instructions";

    public MainWindow()
    {
        InitializeComponent();
        // Loading starts once the window is loaded. DataContext must be a SiteSelectionModel,
        // otherwise the cast throws.
        Loaded += (_, _) => ((SiteSelectionModel)DataContext).LoadCommand.Execute(null);
    }
}
