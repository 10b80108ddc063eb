using RaldaRex.Core;

namespace RaldaRex.UI;

/// <summary>
/// The uninstaller window. The user chooses whether to keep the library.
/// </summary>
public partial class UninstallWindow
{
    bool _done;

    public UninstallWindow()
    {
        InitializeComponent();
        FolderLabel.Text = Uninstaller.Folder;
        RenderFallback.Watch(this, Logo, m => Diagnostics.Log("RENDER", m));
        // Removal is only scheduled after a finished uninstall; cancelling or closing first leaves
        // the folder alone.
        Closed += (_, _) => { if (_done) { Uninstaller.ScheduleFolderRemoval(); } };   // the folder can only go once this window has closed
    }

    void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => Close();

    void Uninstall_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // After the run, the same button only closes the window, so the uninstaller cannot start
        // twice.
        if (_done) { Close(); return; }                                                // after uninstalling: just a Close button
        // Both buttons are off while running, so neither a second click nor a cancel can interrupt
        // it.
        UninstallButton.IsEnabled = false;
        CancelButton.IsEnabled = false;
        Diagnostics.Log("APP", $"uninstalling, keep data = {KeepData.IsChecked == true}");
        Uninstaller.Run(KeepData.IsChecked == true);
        _done = true;
        Heading.Text = Loc.S("setup_uninstall_done_title");
        Text.Text = Loc.S("setup_uninstall_done_text");
        FolderLabel.Visibility = System.Windows.Visibility.Collapsed;
        KeepData.Visibility = System.Windows.Visibility.Collapsed;
        CancelButton.Visibility = System.Windows.Visibility.Collapsed;
        UninstallButton.Content = Loc.S("setup_finish");
        UninstallButton.IsEnabled = true;
    }
}
