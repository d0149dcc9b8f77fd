/*
 * Supplies the boolean true as a XAML markup extension for bool values.
 */
using System;
using System.Windows.Markup;

namespace Visualization.App.View.Helper.MarkupExtensions;

[MarkupExtensionReturnType(typeof(bool))]
public sealed class True : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => true;
}
