namespace Common.Localization;

/// <summary>
/// Texts in the current user interface language that the lower parts need; the application provides them.
/// </summary>
public interface ILocalizedTexts
{
    string APP_TITLE { get; }

    string TXT_UNKNOWN { get; }

    string TXT_MODULE_CONFIG_PUMP_HKP0 { get; }

    string TXT_MODULE_CONFIG_PUMP_1 { get; }

    string TXT_MODULE_CONFIG_SENSOR_1 { get; }

    string TXT_MODULE_CONFIG_SENSOR_2 { get; }

    string TXT_MODULE_CONFIG_SENSOR_3 { get; }
}
