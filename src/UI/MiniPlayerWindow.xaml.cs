using System.Windows;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI;

/// <summary>A small window with what is playing and the transport, standing in for the main window.</summary>
public partial class MiniPlayerWindow : Window
{
    readonly Player _player = App.Instance.Player;

    public MiniPlayerWindow()
    {
        InitializeComponent();
        DataContext = _player;
        // Read once: the setting applies to the next mini player opened.
        Topmost = Settings.Current.MiniPlayerOnTop;
    }

    void Previous_Click(object sender, RoutedEventArgs e) => _player.Previous();
    void PlayPause_Click(object sender, RoutedEventArgs e) => _player.TogglePlayPause();
    void Next_Click(object sender, RoutedEventArgs e) => _player.Next();

    void Back_Click(object sender, RoutedEventArgs e)
    {
        App.Instance.ShowMain();
        Close();
    }
}
