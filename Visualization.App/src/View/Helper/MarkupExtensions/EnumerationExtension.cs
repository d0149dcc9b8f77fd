/*
 * Builds an array of value and description pairs for an enum type given in XAML, so a list control
 * can bind to every member of that enum. The constructor and the private setter accept a plain or
 * nullable enum type. ProvideValue unwraps the nullable and asks GetDescription for each value,
 * which tries a Description attribute first, then a localized string, then the value's own name.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Markup;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.View.Helper.MarkupExtensions
{
    // Use like this:
    // xmlns:sys="clr-namespace:System;assembly=mscorlib"
    // ItemsSource="{Binding Source={helper:EnumerationExtension {x:Type sys:StringComparison}}}"

    public class EnumerationExtension : MarkupExtension
    {
        private System.Type _enumType;

        public EnumerationExtension(System.Type enumType)
        {
            if (enumType == null)
                throw new System.ArgumentNullException("enumType");

            EnumType = enumType;
        }

        public System.Type EnumType
        {
            get { return _enumType; }
            private set
            {
                if (_enumType == value)
                    return;

                // A nullable enum such as StringComparison? passes this check through its
                // underlying type, but the nullable type itself is stored.
                var enumType = Nullable.GetUnderlyingType(value) ?? value;

                if (enumType.IsEnum == false)
                    throw new System.ArgumentException("Type must be an Enum.");

                _enumType = value;
            }
        }

        public override object ProvideValue(IServiceProvider serviceProvider) => System.Enum.GetValues(UnderlyingEnumType)
                .Cast<object>()
                .Select(enumValue => new EnumerationMember { Value = enumValue, Description = GetDescription(enumValue) })
                .ToArray();

        private string GetDescription(object enumValue)
        {
            if (UnderlyingEnumType.GetField(enumValue.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() is DescriptionAttribute attribute)
            {
                return attribute.Description;
            }
            // The key is ENUM_, the upper-cased type name, an underscore and the upper-cased value
            // name, so StringComparison.Ordinal gives ENUM_STRINGCOMPARISON_ORDINAL;
            // ILanguageManager must already be registered in SimpleIoc.
            var str = SimpleIoc.Default.GetInstance<ILanguageManager>().GetString("ENUM_" + UnderlyingEnumType.Name.ToUpperInvariant() + "_" + enumValue.ToString()?.ToUpperInvariant());
            if (!string.IsNullOrEmpty(str))
            {
                return str;
            }

            return enumValue.ToString();
        }

        private System.Type UnderlyingEnumType => Nullable.GetUnderlyingType(EnumType) ?? EnumType;

        public class EnumerationMember
        {
            public string Description { get; set; }
            public object Value { get; set; }
        }
    }
}
