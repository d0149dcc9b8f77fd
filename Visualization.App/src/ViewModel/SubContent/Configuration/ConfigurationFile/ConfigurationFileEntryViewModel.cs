using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Communication.Legacy.Ibn.Data;
using ZENROVEX.MVVM.ViewModel;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.SubContent.Configuration.ConfigurationFile
{
    /// <summary>
    /// Represents each entry (line) of a configuration file (.ibn, .cfg).
    /// </summary>
    internal class ConfigurationFileEntryViewModel : BaseViewModel
    {
        /// <summary>
        /// Gets the <see cref="ConfigurationEntryType"/> denoting the type of the instance.
        /// </summary>
        public ConfigurationEntryType EntryType { get; }

        /// <summary>
        /// Gets the kLine caption of this entry.
        /// </summary>
        public string MenuCaption { get; }

        /// <summary>
        /// Gets the kLine internal ID of this entry. This is needed for direct transfer of configuration files.
        /// This string associates the entry with a system value that shall be updated through it.
        /// </summary>
        public string InternalId { get; }

        /// <summary>
        /// Gets the value caption of this entry.
        /// </summary>
        public string ValueCaption { get; }

        private string _backingFieldValue = string.Empty;
        /// <summary>
        /// Gets the value degree of this entry.
        /// </summary>
        public string Value
        {
            get => _backingFieldValue;
            private set
            {
                if (_backingFieldValue.Equals(value, StringComparison.Ordinal))
                { return; }
                _backingFieldValue = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        private string _backingFieldUnit = string.Empty;
        /// <summary>
        /// Gets the unit of which the <see cref="Value"/>  is a provider of.
        /// This property might be empty.
        /// </summary>
        public string Unit
        {
            get => _backingFieldUnit;
            private set
            {
                if (_backingFieldUnit.Equals(value, StringComparison.Ordinal))
                { return; }
                _backingFieldUnit = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        private string _backingFieldAdditionalValue1 = string.Empty;
        /// <summary>
        /// Gets the first <see cref="string" /> of additional data.
        /// </summary>
        public string AdditionalValue1
        {
            get => _backingFieldAdditionalValue1;
            private set
            {
                if (_backingFieldAdditionalValue1.Equals(value, StringComparison.Ordinal))
                { return; }
                _backingFieldAdditionalValue1 = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        private string _backingFieldAdditionalValue2 = string.Empty;
        /// <summary>
        /// Gets the second <see cref="string" /> of additional data.
        /// </summary>
        public string AdditionalValue2
        {
            get => _backingFieldAdditionalValue2;
            private set
            {
                if (_backingFieldAdditionalValue2.Equals(value, StringComparison.Ordinal))
                { return; }
                _backingFieldAdditionalValue2 = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationFileEntryViewModel"/> class.
        /// </summary>
        /// <param name="entry">
        /// The <see cref="IbnFileMenuEntry"/> providing the necessary information to display
        /// the configuration file data.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Throws, if the argument <paramref name="entry"/> is null.
        /// </exception>
        public ConfigurationFileEntryViewModel(IbnFileMenuEntry entry)
            : base(null)
        {
            // The entry keeps no reference to the source entry; every field is copied here, so
            // later edits to the source are not seen.
            if (entry is null)
            { throw new ArgumentNullException(nameof(entry)); }

            MenuCaption = entry.Caption;

            // Order matters if the file entry types derive from one another: a more specific type
            // must be tested before any base it shares, or it would be mapped by the base's
            // branch.
            if (entry is IbnFileHeatingTimeEntry switchingEntry)
            {
                // The four phases are spread over ValueCaption, Value and the two additional
                // values; AsIbnEntry reads them back in the same order.
                EntryType = ConfigurationEntryType.SwitchingTimesEntry;
                InternalId = switchingEntry.WindowId;
                ValueCaption = switchingEntry.Phase1;
                Value = switchingEntry.Phase2;
                AdditionalValue1 = switchingEntry.Phase3;
                AdditionalValue2 = switchingEntry.Phase4;
                return;
            }

            if (entry is IbnFileConfigurationCodeEntry configEntry)
            {
                EntryType = ConfigurationEntryType.ConfigurationBitMaskEntry;
                InternalId = configEntry.ConfigurationGroup;
                // The codes are kept as hex text for display and parsed back to numbers only on
                // export.
                ValueCaption = configEntry.ConfigurationCodeHex;
                Value = configEntry.OptionCodeHex;
                AdditionalValue1 = configEntry.InfoText;
                return;
            }

            if (entry is IbnFileValueEntry valueEntry)
            {
                // A value entry with an internal ID can be sent to a device as a parameter;
                // without one it is display-only and exports with an empty ID.
                EntryType = string.IsNullOrWhiteSpace(valueEntry.InternalId)
                          ? ConfigurationEntryType.ValueEntry
                          : ConfigurationEntryType.ParameterEntry;
                InternalId = valueEntry.InternalId;
                ValueCaption = valueEntry.ValueCaption;
                Value = valueEntry.Value;
                // Any entry matching none of the branches keeps EntryType at its default value,
                // and only MenuCaption is set.
                Unit = valueEntry.Unit;
            }
        }

        /// <inheritdoc />
        public override Task OnResumeAsync()
        { return Task.CompletedTask; }

        /// <inheritdoc />
        public override Task OnSuspendAsync()
        { return Task.CompletedTask; }

        /// <summary>
        /// Converts this instance to the corresponding type needed for the file header information.
        /// </summary>
        /// <returns>
        /// The <see cref="IbnFileMenuEntry"/> equivalent of the current instance.
        /// </returns>
        /// <exception cref="System.NotSupportedException">
        /// Throws, if the <see cref="EntryType"/> property is not implemented for this method.
        /// Should only happen when this method is not up-to-date with the enum
        /// <see cref="ConfigurationEntryType"/>.
        /// </exception>
        public IbnFileMenuEntry AsIbnEntry()
        {
            switch (EntryType)
            {
                case ConfigurationEntryType.MenuEntry:
                    return new IbnFileMenuEntry
                    {
                        Caption = MenuCaption,
                    };

                case ConfigurationEntryType.ValueEntry:
                    return new IbnFileValueEntry
                    {
                        Caption      = MenuCaption,
                        InternalId   = string.Empty,
                        Unit         = Unit,
                        Value        = Value,
                        ValueCaption = ValueCaption,
                    };

                case ConfigurationEntryType.ParameterEntry:
                    return new IbnFileValueEntry
                    {
                        Caption      = MenuCaption,
                        InternalId   = InternalId,
                        Unit         = Unit,
                        Value        = Value,
                        ValueCaption = ValueCaption,
                    };

                case ConfigurationEntryType.ConfigurationBitMaskEntry:
                    // A failed parse is logged but not fatal: the out value is then 0, so the
                    // exported code or option bits become 0 rather than aborting the export.
                    if (!TryParseHexToLong(ValueCaption, out long cfgBits))
                    {
                        Logger.Error($"Failed to parse configuration code hex ({ValueCaption}) to long.");
                    }
                    if (!TryParseHexToLong(Value, out long optBits))
                    {
                        Logger.Error($"Failed to parse option code hex ({Value}) to long.");
                    }
                    return new IbnFileConfigurationCodeEntry
                    {
                        Caption = MenuCaption,
                        ConfigurationGroup = InternalId,
                        ConfigurationCode = cfgBits,
                        OptionCode = optBits,
                        InfoText = AdditionalValue1,
                    };

                case ConfigurationEntryType.SwitchingTimesEntry:
                    // Blank phases are written as the placeholder time window so every exported
                    // line has four phases.
                    return new IbnFileHeatingTimeEntry
                    {
                        Caption = MenuCaption,
                        WindowId = InternalId,
                        Phase1 = string.IsNullOrWhiteSpace(ValueCaption) ? "--:-- - --:--" : ValueCaption,
                        Phase2 = string.IsNullOrWhiteSpace(Value) ? "--:-- - --:--" : Value,
                        Phase3 = string.IsNullOrWhiteSpace(AdditionalValue1) ? "--:-- - --:--" : AdditionalValue1,
                        Phase4 = string.IsNullOrWhiteSpace(AdditionalValue2) ? "--:-- - --:--" : AdditionalValue2,
                    };

                default:
                    // The enum must stay in step with this switch; a new entry type without a case
                    // makes the whole export throw.
                    throw new NotSupportedException($"Entry type '{EntryType}' not implemented for export.");
            }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.Append(nameof(ConfigurationFileEntryViewModel)).Append(": ");
            sb.Append(nameof(EntryType)).Append('=').Append(EntryType).Append(", ");
            sb.Append(nameof(MenuCaption)).Append('=').Append(MenuCaption).Append(", ");
            sb.Append(nameof(InternalId)).Append('=').Append(InternalId).Append(", ");
            sb.Append(nameof(ValueCaption)).Append('=').Append(ValueCaption).Append(", ");
            sb.Append(nameof(Value)).Append('=').Append(Value).Append(", ");
            sb.Append(nameof(AdditionalValue1)).Append('=').Append(AdditionalValue1).Append(", ");
            // The output ends with a trailing ", ", as every field appends the separator.
            sb.Append(nameof(AdditionalValue2)).Append('=').Append(AdditionalValue2).Append(", ");

            return sb.ToString();
        }

        private static bool TryParseHexToLong(string hex, out long value)
        {
            // An optional "0x" or "0X" prefix is dropped because the HexNumber style does not
            // accept it; for example "0x1F" parses as 31. A null string would throw here.
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            { hex = hex.Substring(2, hex.Length - 2); }

            return long.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
        }
    }
}
