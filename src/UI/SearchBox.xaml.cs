using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaldaRex.UI;

/// <summary>
/// The search field of the pages: a text box with a hint, a clear button, and Enter to submit.
/// </summary>
public partial class SearchBox : UserControl
{
    public SearchBox()
    {
        InitializeComponent();
    }

    /// <summary>Raised on every change of the text, typed, cleared or set from code.</summary>
    public event Action? Changed;

    /// <summary>Raised when Enter is pressed in the box.</summary>
    public event Action? Submitted;

    public string Text
    {
        get => Input.Text;
        set => Input.Text = value;
    }

    /// <summary>Shown while the box is empty.</summary>
    public string Placeholder
    {
        get => Hint.Text;
        set => Hint.Text = value;
    }

    public void FocusInput()
    {
        Input.Focus();
        // Selecting the old query lets the user type over it at once.
        Input.SelectAll();
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        var empty = Input.Text.Length == 0;
        Hint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        Changed?.Invoke();
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Handled, so Enter does not also press a default button of the window.
        e.Handled = true;
        Submitted?.Invoke();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        Input.Text = "";
        Input.Focus();
    }
}
