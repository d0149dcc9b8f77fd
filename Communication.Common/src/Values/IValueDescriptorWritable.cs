using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Values.Descriptor;

namespace Communication.Common.Values;

/// <summary>
/// Write access to the descriptor properties that are set after construction (by the clients
/// when they build menus, and when components are copied).
/// </summary>
public interface IValueDescriptorWritable : IValueDescriptor
{
    new ITextId CaptionTextId { get; set; }

    new ITextId FullQualifiedCaptionTextId { get; set; }

    new ITextId UnitTextId { get; set; }

    new long UnitId { get; set; }

    new ITextId InfoTextId { get; set; }

    new ValueCategory ValueCategory { get; set; }

    new Permission ReadPermission { get; set; }

    new Permission WritePermission { get; set; }

    new bool IsOverridable { get; set; }

    new ConfigurationInfo ConfigurationInfo { get; set; }

    new IReadOnlyList<string> ReferencedValueIds { get; set; }

    new TrendlineConfig DefaultTrendlineConfig { get; set; }

    ValueLogLevel LogLevel { get; set; }
}
