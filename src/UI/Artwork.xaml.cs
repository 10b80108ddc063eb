using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RaldaRex.Core;

namespace RaldaRex.UI;

/// <summary>
/// A square picture: the image at ImageUrl, and a monogram of NameText while it loads, when
/// there is none and when it fails.
/// </summary>
public partial class Artwork : UserControl
{
    public static readonly DependencyProperty ImageUrlProperty = DependencyProperty.Register(
        nameof(ImageUrl), typeof(string), typeof(Artwork),
        new PropertyMetadata(null, (d, _) => ((Artwork)d).Load()));

    public static readonly DependencyProperty NameTextProperty = DependencyProperty.Register(
        nameof(NameText), typeof(string), typeof(Artwork),
        new PropertyMetadata(null, (d, _) => ((Artwork)d).Show()));

    // The image of the URL shown now; null until it arrives.
    private BitmapSource? _image;

    public Artwork()
    {
        InitializeComponent();
        Show();
    }

    public string? ImageUrl
    {
        get => (string?)GetValue(ImageUrlProperty);
        set => SetValue(ImageUrlProperty, value);
    }

    public string? NameText
    {
        get => (string?)GetValue(NameTextProperty);
        set => SetValue(NameTextProperty, value);
    }

    private async void Load()
    {
        var url = ImageUrl;
        // The old image goes at once, so the monogram shows while the new one loads.
        _image = null;
        Show();
        var image = await ImageCache.GetAsync(url);
        // A late answer for a URL this control no longer shows is dropped.
        if (url != ImageUrl) return;
        _image = image;
        Show();
    }

    private void Show()
    {
        var name = NameText;
        Letters.Text = Brand.Initials(name ?? "");
        if (_image == null)
        {
            Frame.Background = Brand.Monogram(name ?? "?");
            Picture.Background = null;
            Monogram.Visibility = Visibility.Visible;
            return;
        }
        // Logos are often transparent or not square, so they sit whole on the theme surface.
        Frame.SetResourceReference(Border.BackgroundProperty, "SurfaceVariantBrush");
        Picture.Background = new ImageBrush(_image) { Stretch = Stretch.Uniform };
        Monogram.Visibility = Visibility.Collapsed;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Square: one finite side sets both, so a width alone (as in a tile) also sets the height.
        double side = Math.Min(constraint.Width, constraint.Height);
        if (double.IsInfinity(side)) return base.MeasureOverride(constraint);
        base.MeasureOverride(new Size(side, side));
        return new Size(side, side);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        // A stretched slot that is not square gets the square centred in it.
        double side = Math.Min(arrangeBounds.Width, arrangeBounds.Height);
        if (VisualChildrenCount > 0 && GetVisualChild(0) is UIElement child)
            child.Arrange(new Rect((arrangeBounds.Width - side) / 2, (arrangeBounds.Height - side) / 2, side, side));
        return arrangeBounds;
    }
}
