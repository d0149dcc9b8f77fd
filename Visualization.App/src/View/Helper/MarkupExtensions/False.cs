/*
 * Supplies the boolean false as a XAML markup extension, giving markup a real bool.
 */
using System;
using System.Windows.Markup;

namespace Visualization.App.View.Helper.MarkupExtensions;

[MarkupExtensionReturnType(typeof(bool))]
public sealed class False : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => false;
}
