/*
 * Equalizer dialog that builds one vertical slider per band, plus a preamp slider, and keeps them
 * in step with Settings.Current and the Player. Every user change writes to Settings, saves it and
 * calls ApplyEqualizer. Bind reloads the controls from the player and settings. The _binding flag
 * stops the control events that Bind raises from writing anything back.
 */
using System.Windows;
using System.Windows.Controls;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI;

public partial class EqualizerWindow : Window
{
    private readonly Player _player = App.Instance.Player;
    /// <summary>
    /// Parallel lists indexed by band number. The preamp slider is kept apart in _preamp.
    /// </summary>
    private readonly List<Slider> _sliders = new();
    private readonly List<TextBlock> _values = new();
    private Slider? _preamp;
    private TextBlock? _preampValue;
    /// <summary>
    /// True while code is setting control values, so OnBand and Preset_Changed only refresh labels
    /// or return early.
    /// </summary>
    private bool _binding;

    public EqualizerWindow()
    {
        InitializeComponent();
        // The custom entry sits at index 0 with Tag -1. Preset i therefore sits at index i + 1
        // with Tag i.
        Presets.Items.Add(new ComboBoxItem { Content = Loc.S("pc_eq_custom"), Tag = -1 });
        for (int i = 0; i < Player.PresetCount; i++)
            Presets.Items.Add(new ComboBoxItem { Content = Player.PresetName(i), Tag = i });

        BuildBands();
        Bind();
    }

    private void BuildBands()
    {
        // Column 0 holds the preamp and columns 1..BandCount hold the bands.
        int count = Player.BandCount + 1;                    // preamp + bande
        for (int i = 0; i < count; i++)
            Bands.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < count; i++)
        {
            bool pre = i == 0;
            var caption = new TextBlock
            {
                Text = pre ? Loc.S("pc_eq_preamp") : FreqLabel(Player.BandFrequency(i - 1)),
                Style = (Style)FindResource("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetColumn(caption, i); Grid.SetRow(caption, 2);
            Bands.Children.Add(caption);

            var value = new TextBlock
            {
                Style = (Style)FindResource("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            };
            Grid.SetColumn(value, i); Grid.SetRow(value, 0);
            Bands.Children.Add(value);

            var slider = new Slider
            {
                Orientation = Orientation.Vertical,
                Minimum = -20, Maximum = 20, TickFrequency = 1,
                IsSnapToTickEnabled = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                Style = (Style)FindResource("ThinSlider"),
                Margin = new Thickness(0, 4, 0, 8)
            };
            // Copied per iteration so each handler captures its own index. The preamp gets -1.
            int band = i - 1;
            // This also fires when Bind sets Value, which is why OnBand checks _binding after
            // updating the label.
            slider.ValueChanged += (_, _) => OnBand(band, slider, value);
            Grid.SetColumn(slider, i); Grid.SetRow(slider, 1);
            Bands.Children.Add(slider);

            if (pre) { _preamp = slider; _preampValue = value; }
            else { _sliders.Add(slider); _values.Add(value); }
        }
    }

    private static string FreqLabel(float hz) => hz >= 1000 ? $"{hz / 1000:0.#}k" : $"{hz:0}";

    private void Bind()
    {
        _binding = true;
        var s = Settings.Current;
        Enabled.IsChecked = s.EqEnabled;
        // Maps a preset to its combo index, for example EqPreset 2 to index 3. Custom or
        // out-of-range values select index 0.
        Presets.SelectedIndex = s.EqPreset >= 0 && s.EqPreset < Player.PresetCount ? s.EqPreset + 1 : 0;

        // Slider positions come from the player rather than from EqBands, so an active preset
        // shows its own gains.
        var bands = _player.CurrentBands();
        for (int i = 0; i < _sliders.Count && i < bands.Length; i++)
        {
            _sliders[i].Value = bands[i];
            _values[i].Text = $"{bands[i]:+0.#;-0.#;0}";
        }
        float p = _player.CurrentPreamp();
        if (_preamp != null) { _preamp.Value = p; _preampValue!.Text = $"{p:0.#}"; }

        Bands.IsEnabled = s.EqEnabled;
        _binding = false;
    }

    private void OnBand(int band, Slider slider, TextBlock value)
    {
        // The preamp shows a plain number. Bands show a sign: 3.5 as "+3.5", -2 as "-2", 0 as "0".
        value.Text = band < 0 ? $"{slider.Value:0.#}" : $"{slider.Value:+0.#;-0.#;0}";
        if (_binding) return;

        var s = Settings.Current;
        // Mentre stai mettendo le mani è "personale" finché non scegli un nome.
        if (s.EqPreset >= 0)
        {
            s.EqBands = _player.CurrentBands();
            s.EqPreamp = _player.CurrentPreamp();
            s.EqPreset = -1;
            // Guarded so that selecting "custom" does not run Preset_Changed, which would apply
            // and rebind.
            _binding = true; Presets.SelectedIndex = 0; _binding = false;
        }
        if (band < 0) s.EqPreamp = (float)slider.Value;
        else s.EqBands[band] = (float)slider.Value;

        // Each slider move saves settings and reapplies the equalizer.
        Settings.Save();
        _player.ApplyEqualizer();
    }

    private void Enabled_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.EqEnabled = Enabled.IsChecked == true;
        Settings.Save();
        _player.ApplyEqualizer();
        Bands.IsEnabled = Settings.Current.EqEnabled;
    }

    private void Preset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by Bind or OnBand.
        if (_binding || Presets.SelectedItem is not ComboBoxItem item) return;
        Settings.Current.EqPreset = (int)item.Tag!;
        Settings.Save();
        _player.ApplyEqualizer();
        // Bind runs after ApplyEqualizer, so the sliders show values read back from the player.
        Bind();
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        var s = Settings.Current;
        s.EqPreset = -1;
        // Reset leaves a custom setup with the preamp at 12 and all bands at 0.
        s.EqPreamp = 12f;
        s.EqBands = new float[Player.BandCount];
        Settings.Save();
        _player.ApplyEqualizer();
        Bind();
    }
}
