namespace Visualization.App.ViewModel.Helper;

/// <summary>
///     Kapselt in einem WPF-ListView ein Item mit einen dazugehörigen lokalisierten Namen.
///     Verwendet für Statistik-Listen.
/// </summary>
internal class LocalizedItem<T>
{
    /// <summary>
    ///     Das tief vergrabene Item.
    /// </summary>
    private readonly T _item;

    /// <summary>
    ///     Der lokalisierte Name des Items.
    /// </summary>
    private readonly string _text;

    /// <summary>
    /// Neither argument is checked; a null name makes ToString return null.
    /// </summary>
    public LocalizedItem(T item, string localizedName)
    {
        _item = item;
        _text = localizedName;
    }

    /// <summary>
    ///     Gibt den lokalisierten Namen des Items zurück.
    /// </summary>
    public override string ToString()
    {
        // The list shows ToString, so the caption is what appears while Get hands back the wrapped
        // item.
        return _text;
    }

    /// <summary>
    ///     Gibt das vergrabene Item zurück.
    /// </summary>
    public T Get()
    {
        return _item;
    }
}
