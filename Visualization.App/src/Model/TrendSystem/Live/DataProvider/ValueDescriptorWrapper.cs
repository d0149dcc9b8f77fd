/*
 * Makes a value descriptor look the same as another one but report a different id. The constructor
 * takes the descriptor to wrap and the new id. Every other interface member is passed straight
 * through to the wrapped descriptor. The wrapped descriptor stays reachable through
 * ValueDescriptor, so callers can still see the original and its own id next to the replacement.
 */
using System.Collections.Generic;
using Communication.Common.Api.Requests;
using Communication.Common.Data.Text;
using Communication.Common.Values;

namespace Visualization.App.Model.TrendSystem.Live.DataProvider
{
    /// <summary>
    /// A value descriptor that answers with its own id and forwards every other member to the
    /// wrapped descriptor (used to give values of merged sources unique ids).
    /// </summary>
    internal class ValueDescriptorWrapper : IValueDescriptor
    {
        public ValueDescriptorWrapper(IValueDescriptor valueDescriptor, string id)
        {
            ValueDescriptor = valueDescriptor;
            Id = id;
        }

        public IValueDescriptor ValueDescriptor { get; }

        /// <summary>
        /// This is the only member not taken from the wrapped descriptor, so a lookup by id finds
        /// the new id and never ValueDescriptor.Id.
        /// </summary>
        public string Id { get; }
        /// <summary>
        /// This and every member below read the wrapped descriptor each time they are used and are
        /// not copied in the constructor, so any later change in the wrapped descriptor shows
        /// through the wrapper.
        /// </summary>
        public DescriptorType DescriptorType => ValueDescriptor.DescriptorType;
        public ITextId CaptionTextId => ValueDescriptor.CaptionTextId;
        public ITextId FullQualifiedCaptionTextId => ValueDescriptor.FullQualifiedCaptionTextId;
        public ITextId UnitTextId => ValueDescriptor.UnitTextId;
        public long UnitId => ValueDescriptor.UnitId;
        public ITextId InfoTextId => ValueDescriptor.InfoTextId;
        public ValueCategory ValueCategory => ValueDescriptor.ValueCategory;
        public Permission ReadPermission => ValueDescriptor.ReadPermission;
        public Permission WritePermission => ValueDescriptor.WritePermission;
        public bool IsOverridable => ValueDescriptor.IsOverridable;
        public ConfigurationInfo ConfigurationInfo => ValueDescriptor.ConfigurationInfo;
        public TrendlineConfig DefaultTrendlineConfig => ValueDescriptor.DefaultTrendlineConfig;
        public IReadOnlyList<string> ReferencedValueIds => ValueDescriptor.ReferencedValueIds;
        public bool HasStaticMinValue => ValueDescriptor.HasStaticMinValue;
        public bool HasStaticMaxValue => ValueDescriptor.HasStaticMaxValue;
        public bool HasReferencedMinValue => ValueDescriptor.HasReferencedMinValue;
        public bool HasReferencedMaxValue => ValueDescriptor.HasReferencedMaxValue;
        public bool HasDefaultValue => ValueDescriptor.HasDefaultValue;

        public void GetReferencedMinMaxValueIds(out string minValueId, out string maxValueId)
            => ValueDescriptor.GetReferencedMinMaxValueIds(out minValueId, out maxValueId);

        public bool TryGetStaticNumericMinValue(out double minValue) => ValueDescriptor.TryGetStaticNumericMinValue(out minValue);

        public bool TryGetStaticNumericMaxValue(out double maxValue) => ValueDescriptor.TryGetStaticNumericMaxValue(out maxValue);

        /// <summary>
        /// MemberwiseClone copies only the two references, so the copy keeps the same id and shares
        /// the same wrapped descriptor instance.
        /// </summary>
        public IValueDescriptor ShallowCopy() => (IValueDescriptor)MemberwiseClone();

        /// <summary>
        /// For a wrapper with id "v1", this gives "ValueDescriptorWrapper {v1: " followed by the
        /// wrapped descriptor's own ToString text and "}". The doubled braces in the format string
        /// are written out as single braces.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {{{Id}: {ValueDescriptor}}}";
    }
}
