using System.Globalization;

namespace Visualization.App.ViewModel.Dialog.Parameter
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using Communication.Common.Values;
    using Communication.Common.Values.Concrete;
    using Communication.Common.Values.Descriptor;
    using Communication.Connection;
    using Visualization.App.Utils;
    using Visualization.App.Model.Common.Localization;

    /// <summary>
    /// Edit dialog for free-text parameters. Length limits come from the StringValueDescriptor and
    /// are reported to the view through IDataErrorInfo.
    /// </summary>
    internal class TextParameterEditDialogViewModel : AbstractParameterEditDialogViewModel, IDataErrorInfo
    {
        private string _backingFieldValue = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextParameterEditDialogViewModel"/> class.
        /// </summary>
        /// <param name="connection">
        /// The connection to use.
        /// </param>
        /// <param name="valueAndDescriptor">
        /// The value and descriptor to use.
        /// </param>
        /// <param name="doUseForcingRequest">
        /// The do use forcing request value.
        /// </param>
        public TextParameterEditDialogViewModel(
            IBoilerConnection connection,
            ValueAndDescriptor valueAndDescriptor,
            bool doUseForcingRequest)
            : base(connection, valueAndDescriptor, doUseForcingRequest)
        {
            if (valueAndDescriptor.ValueDescriptor is not StringValueDescriptor stringValueDescriptor)
                throw new InvalidOperationException("The text parameter dialog can only be used for string values.");

            if (valueAndDescriptor.ValueDescriptor is TextValueDescriptor textValueDescr)
            {
                if (valueAndDescriptor.Value is TextValue textValue)
                {
                    // The default text is produced by formatting a copy of the value with an empty
                    // text. That shows what the controller displays when no custom text is set,
                    // using the UI culture.
                    var newValue = new ValueAndDescriptor(textValueDescr, valueAndDescriptor.CacheKey, new TextValue(textValue.Id, textValue.Timestamp, string.Empty, textValue.IsEditable, textValue.DefaultTextId));
                    DefaultValue = ValueConversionUtil.ToString(newValue, ViewLocalizationManager.Instance.UiCulture);
                }
            }

            // The editable text is formatted with ConverterCulture, the same culture GetNewValue
            // uses to parse numbers back.
            Value = ValueConversionUtil.ToString(valueAndDescriptor, ConverterCulture);
            
            MinTextLength= stringValueDescriptor.MinLength;
            MaxTextLength = stringValueDescriptor.MaxLength;
        }

        /// <summary>
        /// Gets the minimum length of the entered text.
        /// </summary>
        public int MinTextLength { get; }

        /// <summary>
        /// Gets the maximum length of the entered text.
        /// </summary>
        public int MaxTextLength { get; }

        /// <summary>
        /// Gets the default value for this parameter.
        /// </summary>
        public string DefaultValue { get; }

        /// <summary>
        /// Gets or sets the text value.
        /// This is used to bind it to an UI element.
        /// </summary>
        public string Value
        {
            get
            {
                return _backingFieldValue;
            }

            set
            {
                if (_backingFieldValue == value)
                {
                    return;
                }

                // A null from the binding is stored as an empty string, so the length check and
                // comparisons never see null.
                _backingFieldValue = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Sets the value to the default value if there is one.
        /// </summary>
        protected override void SetDefaultValue()
        {
            if (!HasDefaultValue)
            {
                Logger.Warn("Tried to set default value, although the value does not have a default value!");
                return;
            }

            Value = DefaultValue;
        }

        /// <summary>
        /// The create new value.
        /// </summary>
        /// <param name="originalValueType">
        /// The type of the original value.
        /// </param>
        /// <param name="valueId">
        /// The value id.
        /// </param>
        /// <returns>
        /// The new value as <see cref="IValue"/>.
        /// </returns>
        protected override IValue GetNewValue(Type originalValueType, string valueId)
        {
            if (originalValueType == typeof(TextValue)
                && ValueAndDescriptor.Value is TextValue cachedTextValue)
            {
                var descriptor = string.Empty; 
                // Text equal to the default is sent as an empty string. That clears any custom
                // text instead of storing a copy of the default.
                if (Value != DefaultValue)
                {
                    descriptor = Value;
                }

                // The cached timestamp and metadata are kept for TextValue, unlike the other
                // branches, which stamp DateTime.Now.
                return new TextValue(valueId, cachedTextValue.Timestamp, descriptor, cachedTextValue.IsEditable , cachedTextValue.DefaultTextId);
            }

            if (originalValueType == typeof(StringValue))
            {
                return new StringValue(valueId, DateTime.Now, Value);
            }

            if (originalValueType == typeof(IntValue))
            {
                Logger.Warn($"Text parameter dialog with an integer value. Trying to convert value to integer again");
                // If parsing fails, execution continues to the final StringValue return, so the
                // unparsed text is sent as a string.
                if(int.TryParse(Value, NumberStyles.Integer, ConverterCulture, out var integerValue))
                {
                    return new IntValue(valueId, DateTime.Now, integerValue, isEditable: true);
                }
            }
            else if (originalValueType == typeof(UnsignedIntValue))
            {
                Logger.Warn($"Text parameter dialog with an unsigned integer value. Trying to convert value to unsigned integer again");
                if (ulong.TryParse(Value, NumberStyles.Integer, ConverterCulture, out var integerValue))
                {
                    return new UnsignedIntValue(valueId, DateTime.Now, integerValue);
                }
            }
            else if (originalValueType == typeof(FloatValue))
            {
                Logger.Warn($"Text parameter dialog with a float value. Trying to convert value to float again");
                if (float.TryParse(Value, NumberStyles.Float, ConverterCulture, out var floatValue))
                {
                    return new FloatValue(valueId, DateTime.Now, floatValue, isEditable: true);
                }
            }
            else if (originalValueType != typeof(StringValue))
            {
                Logger.Warn($"Text parameter dialog with an original value of type {originalValueType.Name}. Sending the value as string.");
            }

            return new StringValue(valueId, DateTime.Now, Value);
        }

        /// <summary>
        /// Verifies the input.
        /// </summary>
        protected override bool VerifyIsInputValid()
        {
            // Validate also updates IsInputValid as a side effect. This means each binding query
            // for an IDataErrorInfo error refreshes the dialog's valid state.
            return string.IsNullOrEmpty(this.Validate(nameof(Value)));
        }

        /// <summary>
        /// This function created for backward compatibility with the Data Error Info interface.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// This function created for backward compatibility with the Data Error Info interface.
        /// </summary>
        public string this[string columnName] => this.Validate(columnName);

        /// <summary>
        /// This function created for backward compatibility with the Data Error Info interface.
        /// This code moved older codebase from the older Model class.
        /// </summary>
        /// <param name="propertyName">
        /// Name of the property.
        /// </param>
        /// <returns>
        /// String result.
        /// </returns>
        private string Validate(string propertyName)
        {
            var errorMessage = string.Empty;
            var isValid = true;

            if (propertyName == nameof(Value))
            {
                var enteredLength = (this.Value ?? string.Empty).Length;
                // Both bounds are inclusive. With MinTextLength 1 and MaxTextLength 20, text of
                // length 0 or 21 is rejected.
                if (enteredLength < this.MinTextLength || enteredLength > this.MaxTextLength)
                {
                    isValid = false;
                    errorMessage = ViewLocalizationManager.Instance.VALIDATION_TEXT_BOUNDARY_ERROR;
                    errorMessage = string.Format(CultureInfo.InvariantCulture, errorMessage, this.MinTextLength, this.MaxTextLength);
                }
            }

            // For any other property name the state is reset to valid, so a query about another
            // column clears an earlier Value error.
            IsInputValid = isValid;
            return errorMessage;
        }
    }
}
