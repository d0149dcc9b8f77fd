/*
 * Carries one entry of a menu list reply, serialized to JSON under short property names.
 * RewriteDisplayType and RewritePermission work on a copy of the struct, so the original entry
 * stays unchanged. Equals and GetHashCode use the same fields and leave out ListIndex and Next, so
 * entries with the same content at different list positions compare equal.
 */
using System;
using System.Text.Json.Serialization;
using Common.Util;

namespace Communication.Legacy.ProtocolImpl;

[Serializable]
internal struct MenuListEntryReply : IListEntry, IEquatable<MenuListEntryReply>
{
    [JsonPropertyName("Idx")]
    public ushort ListIndex;

    /// <summary>
    /// Unlike the other list entry replies, Next is serialized here, though it still takes no part
    /// in equality.
    /// </summary>
    [JsonPropertyName("Next")]
    public NextEntry Next;

    [JsonPropertyName("Type")]
    public MenuEntryDisplayType DisplayType;

    [JsonPropertyName("Img")]
    public byte ImageId;

    [JsonPropertyName("Lvl")]
    public short CurrentLevel;

    [JsonPropertyName("NextLvl")]
    public short NextLevel;

    [JsonPropertyName("ConfGroup")]
    public byte ConfigurationGroup;

    [JsonPropertyName("ConfCode")]
    public uint ConfigurationCode;

    [JsonPropertyName("Set")]
    public uint OptionSet;

    [JsonPropertyName("And")]
    public uint OptionAnd;

    [JsonPropertyName("Clear")]
    public uint OptionClear;

    [JsonPropertyName("Perm")]
    public Permission Permission;

    [JsonPropertyName("Id")]
    public ushort ParamId;

    [JsonPropertyName("InfoId")]
    public ushort InfoId;

    [JsonPropertyName("Text")]
    public string Caption;

    /// <inheritdoc />
    public bool HasFurtherEntries()
    {
        return Next == NextEntry.Yes;
    }

    public MenuListEntryReply RewriteDisplayType(MenuEntryDisplayType overrideType)
    {
        // Assigning this to a local copies the whole struct, so only the returned value carries
        // the new display type.
        var copy = this;
        copy.DisplayType = overrideType;
        return copy;
    }

    public MenuListEntryReply RewritePermission(Permission newPermission)
    {
        // Same copy-and-set pattern as RewriteDisplayType, here for the permission.
        var copy = this;
        copy.Permission = newPermission;
        return copy;
    }

    /// <inheritdoc />
    public bool Equals(MenuListEntryReply other)
    {
        // Caption uses string ==, an ordinal comparison in which two nulls are equal.
        return DisplayType == other.DisplayType && ImageId == other.ImageId && CurrentLevel == other.CurrentLevel &&
               NextLevel == other.NextLevel && ConfigurationGroup == other.ConfigurationGroup &&
               ConfigurationCode == other.ConfigurationCode && OptionSet == other.OptionSet &&
               OptionAnd == other.OptionAnd && OptionClear == other.OptionClear &&
               Permission == other.Permission && ParamId == other.ParamId && InfoId == other.InfoId &&
               Caption == other.Caption;
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        return obj is MenuListEntryReply other && Equals(other);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        var hashCode = new HashCode();
        // Hashing adds the same fields that Equals checks, with enums added as their byte values,
        // so equal entries produce equal hashes.
        hashCode.Add((byte)DisplayType);
        hashCode.Add(ImageId);
        hashCode.Add(CurrentLevel);
        hashCode.Add(NextLevel);
        hashCode.Add(ConfigurationGroup);
        hashCode.Add(ConfigurationCode);
        hashCode.Add(OptionSet);
        hashCode.Add(OptionAnd);
        hashCode.Add(OptionClear);
        hashCode.Add((byte)Permission);
        hashCode.Add(ParamId);
        hashCode.Add(InfoId);
        hashCode.Add(Caption);
        return hashCode.ToHashCode();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        // The dump omits ImageId and Next, so two entries with identical text output can still
        // differ in Equals.
        builder.AppendLine("MenuListEntry {");
        builder.AppendLine("Caption=" + Caption);
        builder.AppendLine("ListIndex=" + ListIndex);
        builder.AppendLine("ParamID=" + ParamId);
        // DisplayType is printed as hex followed by its decimal value in parentheses, while
        // Permission below shows hex followed by its enum name.
        builder.AppendLine("DisplayType=" + StringUtils.ToHexString((byte)DisplayType) + $"({(byte)DisplayType})");
        builder.AppendLine("CurrentLevel=" + CurrentLevel);
        builder.AppendLine("NextLevel=" + NextLevel);
        builder.AppendLine("Permission=" + StringUtils.ToHexString((byte)Permission) + $"({Permission})");
        builder.AppendLine("ConfigGroup=" + ConfigurationGroup);
        builder.AppendLine("ConfigCode=" + ConfigurationCode);
        builder.AppendLine("OptionSet=" + OptionSet);
        builder.AppendLine("OptionAnd=" + OptionAnd);
        builder.AppendLine("OptionClear=" + OptionClear);
        builder.AppendLine("InfoId=" + InfoId);
        builder.AppendLine("}");
        return builder.ToString();
    }
}
