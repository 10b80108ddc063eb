using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RaldaRex.UI;

/// <summary>
/// A row of pills, one of them selected. SelectedIndex is a dependency property so the pages can
/// follow it through its descriptor.
/// </summary>
public partial class PillBar : UserControl
{
    // 0 by default, so the first pill shows selected before any page sets an index.
    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
        nameof(SelectedIndex), typeof(int), typeof(PillBar),
        new PropertyMetadata(0, (d, _) => ((PillBar)d).ShowSelected()));

    private IList<string>? _items;

    public PillBar()
    {
        InitializeComponent();
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>
    /// The pill labels. Setting them rebuilds the pills but leaves SelectedIndex alone, so a new
    /// list raises no change of selection of its own.
    /// </summary>
    public IList<string>? Items
    {
        get => _items;
        set
        {
            _items = value;
            Rebuild();
        }
    }

    private void Rebuild()
    {
        Row.Children.Clear();
        if (_items == null) return;
        for (int i = 0; i < _items.Count; i++)
        {
            var pill = new ToggleButton { Content = _items[i], Style = (Style)Resources["Pill"] };
            int index = i;
            pill.Click += (_, _) =>
            {
                SelectedIndex = index;
                // A click on the selected pill toggles it off and changes no index, so the
                // checks are put back here.
                ShowSelected();
            };
            Row.Children.Add(pill);
        }
        ShowSelected();
    }

    private void ShowSelected()
    {
        // An index outside the pills shows none selected.
        for (int i = 0; i < Row.Children.Count; i++)
            ((ToggleButton)Row.Children[i]).IsChecked = i == SelectedIndex;
    }
}
