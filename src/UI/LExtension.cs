/*
 * Markup extension that resolves its Key through Loc.S once, when the XAML value is provided.
 */
using System.Windows.Markup;
using RaldaRex.Core;

namespace RaldaRex.UI;

[MarkupExtensionReturnType(typeof(string))]
public sealed class LExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LExtension() { }

    public LExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider sp) => Loc.S(Key);
}
