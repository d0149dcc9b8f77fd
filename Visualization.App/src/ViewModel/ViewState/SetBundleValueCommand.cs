/*
 * Records one typed write (key, boxed value and which Put method was used) through the IBundle
 * write methods, and replays it onto another bundle when Execute is called. Each Put replaces
 * whatever the previous Put recorded, so only the latest write is kept. Execute switches on the
 * recorded mode to call the receiver's matching Put method, so the receiver gets the same typed
 * call the caller made here. All read members, GetKeys and Clone throw NotSupportedException, and
 * most reads are explicit interface implementations, reachable only through an interface
 * reference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Visualization.App.ViewModel.ViewState.Data;

#nullable enable
namespace Visualization.App.ViewModel.ViewState;

/// <summary>
/// Used to set a value in a <see cref="IBundle" />-instance.
/// This is mainly used as backing-property-type for storing user-settable Values in a <see cref="Bundle" />.
/// To be able to easily retrieve the latest value using the TryGet-family of methods of <see cref="IReadOnlyBundle" />.
/// </summary>
internal sealed class SetBundleValueCommand : IBundle, ICloneable
{
    /// <summary>
    /// One shared message, so every read member throws with the same text.
    /// </summary>
    private const string NoReadOperationNotification = "Read-operations are not supported by this implementation.";

    /// <summary>
    /// Records which Put method ran last, so Execute can call the matching method on the receiver
    /// even where the boxed value alone would not decide it, for example an object implementing
    /// both ISerializable and IReadOnlyBundle.
    /// </summary>
    private enum SetValueMode
    {
        /// <summary>
        /// None is the enum's zero value, so a new command starts in this mode, and Execute returns
        /// false until some Put has run.
        /// </summary>
        None,
        Byte,
        ByteArray,
        Char,
        String,
        Float,
        Double,
        Short,
        Int,
        Long,
        UnsignedShort,
        UnsignedInt,
        UnsignedLong,
        Bool,
        Serializable,
        Bundle
    }

    /// <summary>
    /// Every Put writes these three fields together, so whenever _value is not null the mode
    /// matches its runtime type.
    /// </summary>
    private string? _key;
    private object? _value;
    private SetValueMode _valueMode;

    /// <inheritdoc />
    object ICloneable.Clone()
    {
        // As an explicit implementation, Clone is reachable only through an ICloneable reference,
        // and it throws every time.
        throw new NotSupportedException("Clone is not supported by this implementation.");
    }

    /// <inheritdoc/>
    Guid IReadOnlyBundle.BundleId => Guid.Empty;

    /// <inheritdoc/>
    public IReadOnlyList<string> GetKeys()
    {
        // Public, unlike the other read members, so it can be called on a SetBundleValueCommand
        // reference directly, and it throws there too.
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.ContainsKey(string key)
    {
        // Throws even for the key set by the last Put; apart from ToString, the command never
        // exposes what it holds.
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    byte IReadOnlyBundle.GetByte(string key, byte defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetByte(string key, out byte value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    byte[] IReadOnlyBundle.GetByteArray(string key, byte[] defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetByteArray(string key, out byte[] value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    char IReadOnlyBundle.GetChar(string key, char defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetChar(string key, out char value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    string? IReadOnlyBundle.GetString(string key, string? defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetString(string key, out string? value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    float IReadOnlyBundle.GetFloat(string key, float defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetFloat(string key, out float value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    double IReadOnlyBundle.GetDouble(string key, double defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetDouble(string key, out double value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    short IReadOnlyBundle.GetShort(string key, short defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetShort(string key, out short value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    int IReadOnlyBundle.GetInt(string key, int defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetInt(string key, out int value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    long IReadOnlyBundle.GetLong(string key, long defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetLong(string key, out long value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    ushort IReadOnlyBundle.GetUnsignedShort(string key, ushort defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetUnsignedShort(string key, out ushort value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    uint IReadOnlyBundle.GetUnsignedInt(string key, uint defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetUnsignedInt(string key, out uint value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    ulong IReadOnlyBundle.GetUnsignedLong(string key, ulong defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetUnsignedLong(string key, out ulong value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.GetBool(string key, bool defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetBool(string key, out bool value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    ISerializable? IReadOnlyBundle.GetSerializable(string key, ISerializable? defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetSerializable(string key, out ISerializable? value)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    IReadOnlyBundle? IReadOnlyBundle.GetBundle(string key, IReadOnlyBundle? defaultValue)
    {
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    bool IReadOnlyBundle.TryGetBundle(string key, out IReadOnlyBundle? value)
    {
        // Last of the read members; each IReadOnlyBundle read above throws the same
        // NotSupportedException.
        throw new NotSupportedException(NoReadOperationNotification);
    }

    /// <inheritdoc/>
    public void PutByte(string key, byte value)
    {
        // Overwrites any earlier recorded write, even one for a different key, and boxes the byte
        // into _value.
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Byte;
    }

    /// <inheritdoc/>
    public void PutByteArray(string key, byte[] value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.ByteArray;
    }

    /// <inheritdoc/>
    public void PutChar(string key, char value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Char;
    }

    /// <inheritdoc/>
    public void PutString(string key, string? value)
    {
        _key = key;
        _value = value;
        // A null string is recorded here, but Execute rejects a null _value, so it is never passed
        // on to the receiver's PutString.
        _valueMode = SetValueMode.String;
    }

    /// <inheritdoc/>
    public void PutFloat(string key, float value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Float;
    }

    /// <inheritdoc/>
    public void PutDouble(string key, double value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Double;
    }

    /// <inheritdoc/>
    public void PutShort(string key, short value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Short;
    }

    /// <inheritdoc/>
    public void PutInt(string key, int value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Int;
    }

    /// <inheritdoc/>
    public void PutLong(string key, long value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Long;
    }

    /// <inheritdoc/>
    public void PutUnsignedShort(string key, ushort value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.UnsignedShort;
    }

    /// <inheritdoc/>
    public void PutUnsignedInt(string key, uint value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.UnsignedInt;
    }

    /// <inheritdoc/>
    public void PutUnsignedLong(string key, ulong value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.UnsignedLong;
    }

    /// <inheritdoc/>
    public void PutBool(string key, bool value)
    {
        _key = key;
        _value = value;
        _valueMode = SetValueMode.Bool;
    }

    /// <inheritdoc/>
    public void PutSerializable(string key, ISerializable? value)
    {
        _key = key;
        _value = value;
        // Records the value under its own mode, so Execute later calls PutSerializable rather than
        // PutBundle, even if the object is also an IReadOnlyBundle.
        _valueMode = SetValueMode.Serializable;
    }

    /// <inheritdoc/>
    public void PutBundle(string key, IReadOnlyBundle? value)
    {
        _key = key;
        _value = value;
        // A null nested bundle is recorded, but as with null strings, Execute returns false for
        // it.
        _valueMode = SetValueMode.Bundle;
    }

    /// <summary>
    /// Executes this command on the provided <paramref name="receiver" />.
    /// </summary>
    /// <param name="receiver">The target <see cref="Bundle" />-instance.</param>
    /// <returns>True if the value was written into the <paramref name="receiver" />.</returns>
    public bool Execute(IBundle receiver)
    {
        // Nothing is written for a null receiver, a fresh command in mode None, a null or empty
        // key, or a null value. Example: after PutString("name", null), Execute returns false and
        // the receiver keeps any earlier value for "name".
        if (receiver is null || _valueMode is SetValueMode.None || string.IsNullOrEmpty(_key) || _value is null)
        {
            return false;
        }

        // State is not reset after a write, so calling Execute on several receivers applies the
        // same write to each, and calling it twice writes the same value again.
        switch (_valueMode)
        {
            case SetValueMode.Byte:
                // TryGetValue unboxes to the type tied to this mode. Null was ruled out above, and
                // each Put pairs mode with value type, so the check matches.
                if (TryGetValue(out byte byteValue))
                {
                    // The null-forgiving operator rests on the IsNullOrEmpty check in the guard
                    // above.
                    receiver.PutByte(_key!, byteValue);
                    return true;
                }
                break;
            case SetValueMode.ByteArray:
                if (TryGetValue(out byte[]? byteArrayValue))
                {
                    // The same array reference is handed on, so the receiver and the command share
                    // it.
                    receiver.PutByteArray(_key!, byteArrayValue!);
                    return true;
                }
                break;
            case SetValueMode.Char:
                if (TryGetValue(out char charValue))
                {
                    receiver.PutChar(_key!, charValue);
                    return true;
                }
                break;
            case SetValueMode.String:
                if (TryGetValue(out string? stringValue))
                {
                    receiver.PutString(_key!, stringValue);
                    return true;
                }
                break;
            case SetValueMode.Float:
                if (TryGetValue(out float floatValue))
                {
                    receiver.PutFloat(_key!, floatValue);
                    return true;
                }
                break;
            case SetValueMode.Double:
                if (TryGetValue(out double doubleValue))
                {
                    receiver.PutDouble(_key!, doubleValue);
                    return true;
                }
                break;
            case SetValueMode.Short:
                if (TryGetValue(out short shortValue))
                {
                    receiver.PutShort(_key!, shortValue);
                    return true;
                }
                break;
            case SetValueMode.Int:
                if (TryGetValue(out int intValue))
                {
                    receiver.PutInt(_key!, intValue);
                    return true;
                }
                break;
            case SetValueMode.Long:
                if (TryGetValue(out long longValue))
                {
                    receiver.PutLong(_key!, longValue);
                    return true;
                }
                break;
            case SetValueMode.UnsignedShort:
                if (TryGetValue(out ushort unsignedShortValue))
                {
                    receiver.PutUnsignedShort(_key!, unsignedShortValue);
                    return true;
                }
                break;
            case SetValueMode.UnsignedInt:
                if (TryGetValue(out uint unsignedIntValue))
                {
                    receiver.PutUnsignedInt(_key!, unsignedIntValue);
                    return true;
                }
                break;
            case SetValueMode.UnsignedLong:
                if (TryGetValue(out ulong unsignedLongValue))
                {
                    receiver.PutUnsignedLong(_key!, unsignedLongValue);
                    return true;
                }
                break;
            case SetValueMode.Bool:
                if (TryGetValue(out bool boolValue))
                {
                    receiver.PutBool(_key!, boolValue);
                    return true;
                }
                break;
            case SetValueMode.Serializable:
                if (TryGetValue(out ISerializable? serializableValue))
                {
                    receiver.PutSerializable(_key!, serializableValue);
                    return true;
                }
                break;
            case SetValueMode.Bundle:
                // The object is forwarded as the same reference, with no copy, just as in the
                // Serializable case.
                if (TryGetValue(out IReadOnlyBundle? bundle))
                {
                    receiver.PutBundle(_key!, bundle);
                    return true;
                }
                break;
            // Already excluded by the guard; these explicit cases make every enum value, and any
            // value outside the enum, end in false.
            case SetValueMode.None:
                return false;
            default:
                return false;
        }

        // Reached only when the type check in a case fails and that case breaks.
        return false;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Concatenation shows a null key or value as empty text, giving "Key=, Value=" for a fresh
        // command.
        return "Key=" + _key + ", Value=" + _value;
    }

    /// <summary>
    /// Generic unboxing helper for Execute: is T succeeds only for a non-null value whose runtime
    /// type is T or derives from or implements T. Boxed value types must be exactly T.
    /// </summary>
    private bool TryGetValue<T>(out T typedValue)
    {
        if (_value is T casted)
        {
            typedValue = casted;
            return true;
        }

        // default! satisfies the out contract for any T, and Execute ignores typedValue whenever
        // false is returned.
        typedValue = default!;
        return false;
    }
}
