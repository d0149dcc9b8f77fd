/*
 * Immutable option pairing a typed key with display text, an optional icon id and
 * default/selectable flags, with value equality over the key, text, icon and selectability.
 */
using System;
using System.Collections.Generic;

namespace Visualization.App.ViewModel.Dialog.Parameter;

internal sealed class SelectionOption<T> : ISelectionOption, IEquatable<SelectionOption<T>>
{
    public SelectionOption(T key, string localizedText, bool isDefaultValue = false, bool isSelectable = true, string? iconId = default)
    {
        Key = key;
        LocalizedText = localizedText;
        IsDefaultValue = isDefaultValue;
        IsSelectable = isSelectable;
        IconId = iconId;
    }

    public T Key { get; }

    public bool IsDefaultValue { get; }

    public string LocalizedText { get; }

    /// <summary>
    /// Null, empty and whitespace-only icon ids all count as having no icon.
    /// </summary>
    public bool HasIcon => !string.IsNullOrWhiteSpace(IconId);

    public string? IconId { get; }

    public bool IsSelectable { get; }

    public bool Equals(SelectionOption<T>? other)
    {
        if (other is null)
        {
            return false;
        }

        // IsDefaultValue is left out, so two options that differ only in that flag are equal; the
        // key is compared with EqualityComparer<T>.Default, so two null keys match.
        return EqualityComparer<T>.Default.Equals(Key, other.Key) && LocalizedText == other.LocalizedText && HasIcon == other.HasIcon && IconId == other.IconId && IsSelectable == other.IsSelectable;
    }

    public override bool Equals(object? obj)
    {
        return obj is SelectionOption<T> other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashes the same fields Equals compares, leaving out IsDefaultValue, so equal options
        // always hash alike.
        return HashCode.Combine(Key, LocalizedText, HasIcon, IconId, IsSelectable);
    }

    public static bool operator ==(SelectionOption<T>? left, SelectionOption<T>? right)
    {
        // Two null operands are equal; a null left operand with a non-null right one is not.
        return left is null ? right is null : left.Equals(right);
    }

    public static bool operator !=(SelectionOption<T>? left, SelectionOption<T>? right)
    {
        return !(left == right);
    }
}
