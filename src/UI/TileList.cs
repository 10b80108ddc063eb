using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace RaldaRex.UI;

/// <summary>
/// A square tile grid that stays virtualized. Each row is one element of a VirtualizingStackPanel, which
/// creates and destroys rows as they scroll; the tiles are bucketed into rows by how many columns fit.
/// </summary>
public sealed class TileList : ListBox
{
    public static readonly DependencyProperty TileTemplateProperty = DependencyProperty.Register(
        nameof(TileTemplate), typeof(DataTemplate), typeof(TileList),
        new PropertyMetadata(null, (d, _) => ((TileList)d).RebuildRowTemplate()));

    public static readonly DependencyProperty TileWidthProperty = DependencyProperty.Register(
        nameof(TileWidth), typeof(double), typeof(TileList), new PropertyMetadata(164d, (d, _) => ((TileList)d).Relayout(force: true)));

    public DataTemplate? TileTemplate { get => (DataTemplate?)GetValue(TileTemplateProperty); set => SetValue(TileTemplateProperty, value); }
    public double TileWidth { get => (double)GetValue(TileWidthProperty); set => SetValue(TileWidthProperty, value); }

    public static readonly DependencyProperty TilesProperty = DependencyProperty.Register(
        nameof(Tiles), typeof(IList), typeof(TileList), new PropertyMetadata(null, (d, _) => ((TileList)d).Relayout(force: true, toTop: true)));

    public IList? Tiles { get => (IList?)GetValue(TilesProperty); set => SetValue(TilesProperty, value); }

    int _columns;
    double _width;

    public TileList()
    {
        // The base style is set explicitly here.
        Style = (Style)Application.Current.FindResource("PlainList");
        // Rows, not tiles, are the items, so these settings virtualize and scroll whole rows.
        VirtualizingPanel.SetIsVirtualizing(this, true);
        VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
        VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Item);
        VirtualizingPanel.SetCacheLength(this, new VirtualizationCacheLength(1));                 // one screen of rows above and below
        VirtualizingPanel.SetCacheLengthUnit(this, VirtualizationCacheLengthUnit.Page);
        ScrollViewer.SetCanContentScroll(this, true);
        RebuildRowTemplate();
    }

    /// <summary>Travel back to the first rows.</summary>
    public void ScrollToTop() => FindScroll()?.ScrollToVerticalOffset(0);

    /// <summary>
    /// The inner ScrollViewer exists only after the template is applied; until then this returns
    /// null and nothing is cached.
    /// </summary>
    ScrollViewer? FindScroll() => _scroll ??= Find<ScrollViewer>(this);
    ScrollViewer? _scroll;

    static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is T hit) { return hit; }
            if (Find<T>(child) is { } deeper) { return deeper; }
        }
        return null;
    }

    /// <summary>Each item becomes a row, shown as a horizontal strip of tiles.</summary>
    void RebuildRowTemplate()
    {
        // One ItemsControl per row. Its CanContentScroll stays false (its own default), so it can never
        // capture the wheel away from its ScrollViewer; the outer list is what scrolls, and what virtualizes.
        var host = new FrameworkElementFactory(typeof(StackPanel));
        host.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var tiles = new FrameworkElementFactory(typeof(ItemsControl));
        // Binds to TileRow.Items, so each row's ItemsControl lists only that row's tiles.
        tiles.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Items"));
        // The template is taken by value when the row template is built, which is why a new
        // TileTemplate rebuilds it.
        tiles.SetValue(ItemsControl.ItemTemplateProperty, TileTemplate);
        tiles.SetValue(ItemsControl.ItemsPanelProperty, new ItemsPanelTemplate(host));
        tiles.SetValue(FocusableProperty, false);
        ItemTemplate = new DataTemplate(typeof(TileRow)) { VisualTree = tiles };
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // An infinite width cannot set columns, so the last laid-out width is used instead.
        double available = double.IsInfinity(constraint.Width) ? ActualWidth : constraint.Width;
        if (available > 0 && Math.Abs(available - _width) > 0.5)
        {
            _width = available;
            // Deferred because changing ItemsSource inside a measure pass would start another
            // layout right away.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Relayout());          // re-bucket into columns once a real width is known
        }
        return base.MeasureOverride(constraint);
    }

    void Relayout(bool force = false, bool toTop = false)
    {
        double available = (_width > 0 ? _width : ActualWidth) - Padding.Left - Padding.Right
            - SystemParameters.VerticalScrollBarWidth - 2;                             // 2: a little slack
        // Tiles narrower than 40 are counted as 40, and at least one column always remains; for
        // example 700 wide with 164 tiles gives 4 columns.
        int columns = Math.Max(1, (int)Math.Floor(available / Math.Max(40, TileWidth)));   // how many fit at the tiles' own square size
        // Same column count means the same rows, so only a forced call (new tiles or size)
        // rebuilds.
        if (columns == _columns && !force) { return; }

        ScrollViewer? scroll = FindScroll();
        int oldRows = Items.Count;
        double oldOffset = scroll?.VerticalOffset ?? 0;
        _columns = columns;

        IList? all = Tiles;
        // Clears the rows for a missing or empty list; _columns is already updated, so the next
        // call at this width needs force.
        if (all is null || all.Count == 0) { ItemsSource = null; return; }

        // The tiles keep their order; only the number of columns per row changes.
        var rows = new List<TileRow>((all.Count + columns - 1) / columns);
        for (int start = 0; start < all.Count; start += columns)
        {
            var cells = new List<object>(columns);
            for (int i = start; i < Math.Min(start + columns, all.Count); i++) { cells.Add(all[i]); }
            rows.Add(new TileRow(cells));
        }
        ItemsSource = rows;

        if (scroll is null) { return; }
        if (toTop) { scroll.ScrollToVerticalOffset(0); return; }
        // Scales the offset by the row ratio, since item scrolling counts offset in rows: row 20
        // of 40 becomes row 30 of 60.
        if (oldRows > 0) { scroll.ScrollToVerticalOffset(oldOffset * rows.Count / oldRows); }
    }
}

/// <summary>One row of tiles.</summary>
public sealed class TileRow
{
    public IList<object> Items { get; }
    public TileRow(IList<object> items) { Items = items; }
}
