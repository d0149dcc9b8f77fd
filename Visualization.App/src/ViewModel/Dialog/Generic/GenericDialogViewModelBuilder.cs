/*
 * Collects the settings for a GenericDialogViewModel through setters that each return the builder,
 * and creates the view model in Build. Static factories preset the common cases of unhandled
 * exception, error, warning, info and server response, each with an OK button and darkened
 * background. FromResponse maps the response severity, chooses the description from the success
 * text, the localized status code or a backend message, and fills details from the error code and
 * debug message. Build substitutes a localized fallback title when none was set.
 */
namespace Visualization.App.ViewModel.Dialog.Generic;

using Common.Exceptions;

using Communication.Common.Api.Requests;
using Communication.Plugin;

using GalaSoft.MvvmLight.Ioc;

using Model.Common.Exceptions;
using Model.Common.Localization;

using System;
using System.Windows;

using View.Dialog;

using ViewModel.Dialog.Generic;

/// <summary>
/// Provides a builder type creating instances of <see cref="GenericDialogViewModel"/>
/// </summary>
internal class GenericDialogViewModelBuilder
{
    /// <summary>
    /// Holds the enum's zero value until SetSeverity is called.
    /// </summary>
    private Severity _messageSeverity;
    /// <summary>
    /// Text fields start empty rather than null, so Build passes non-null strings even if a setter
    /// is never called.
    /// </summary>
    private string _description = string.Empty;
    private string _details = string.Empty;
    private Exception? _failureCause;
    /// <summary>
    /// Holds MessageBoxButton.OK, the enum's zero value, until SetDisplayButtons is called.
    /// </summary>
    private MessageBoxButton _displayButtons;
    /// <summary>
    /// Darkening is on unless SetDoDarkenBackground(false) is called.
    /// </summary>
    private bool _doDarkenBackground = true;

    /// <summary>
    /// An empty or whitespace title makes Build use the localized fallback title.
    /// </summary>
    private string _windowTitle = string.Empty;
    private bool _allowMinimize;
    /// <summary>
    /// Stays null unless SetOwnerDialog is called.
    /// </summary>
    private IWindowDialog? _ownerDialog;

    /// <summary>
    /// Gets a <see cref="ViewModel.Dialog.Generic.Severity"/>
    /// </summary>
    public Severity MessageSeverity => _messageSeverity;

    /// <summary>
    /// Gets the description message
    /// </summary>
    public string Description => _description;

    /// <summary>
    /// Gets the details message (mainly used for exceptions context/cause)
    /// </summary>
    public string Details => _details;


    /// <summary>
    /// Builds a <see cref="GenericDialogViewModelBuilder"/> for unhandled Exceptions with all fitting parameters
    /// and <see cref="Severity.Exception"/>
    /// </summary>
    public static GenericDialogViewModelBuilder FromUnhandledException(Exception e) =>
        new GenericDialogViewModelBuilder()
            .SetSeverity(Severity.Exception)
            .SetException(e)
            .SetTitle(ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_TITLE)
            .SetDescription(ViewLocalizationManager.Instance.TXT_DIAG_UNHANDLED_DESC)
            .SetDoDarkenBackground(true)
            .SetDisplayButtons(MessageBoxButton.OK);

    /// <summary>
    /// Builds a <see cref="GenericDialogViewModelBuilder"/> with <see cref="Severity.Error"/>
    /// </summary>
    public static GenericDialogViewModelBuilder FromError(string title, string description) =>
        new GenericDialogViewModelBuilder()
            .SetSeverity(Severity.Error)
            .SetTitle(title)
            .SetDescription(description)
            .SetDoDarkenBackground(true)
            .SetDisplayButtons(MessageBoxButton.OK);

    /// <summary>
    /// Builds a <see cref="GenericDialogViewModelBuilder"/> with <see cref="Severity.Warning"/>
    /// </summary>
    public static GenericDialogViewModelBuilder FromWarning(string title, string description) =>
        new GenericDialogViewModelBuilder()
            .SetSeverity(Severity.Warning)
            .SetTitle(title)
            .SetDescription(description)
            .SetDoDarkenBackground(true)
            .SetDisplayButtons(MessageBoxButton.OK);

    /// <summary>
    /// Builds a <see cref="GenericDialogViewModelBuilder"/> with <see cref="Severity.Info"/>
    /// </summary>
    public static GenericDialogViewModelBuilder FromInfo(string title, string description) =>
        new GenericDialogViewModelBuilder()
            .SetSeverity(Severity.Info)
            .SetTitle(title)
            .SetDescription(description)
            .SetDoDarkenBackground(true)
            .SetDisplayButtons(MessageBoxButton.OK);

    /// <summary>
    /// Builds a dialog from a server response. The description defaults to successText, is replaced
    /// on failure by the localized status code, and a resolvable backend message overrides either
    /// one. Details are filled only on failure.
    /// </summary>
    public static GenericDialogViewModelBuilder FromResponse(
        AbstractResponse response , string title , string successText , string? errorText=null)
    {
        GenericDialogViewModelBuilder builder = new GenericDialogViewModelBuilder()
            .SetTitle(title)
            .SetDoDarkenBackground(true)
            .SetDisplayButtons(MessageBoxButton.OK);

        // Severity values without a mapping here fall back to Error.
        builder.SetSeverity( response.Severity switch
        {
            Communication.Common.Api.Requests.Errors.Severity.Info    => Severity.Info ,
            Communication.Common.Api.Requests.Errors.Severity.Warning => Severity.Warning ,
            Communication.Common.Api.Requests.Errors.Severity.Error   => Severity.Error ,
            Communication.Common.Api.Requests.Errors.Severity.Exception=> Severity.Exception ,
            _ => Severity.Error,
        });

        string text = successText;
        string details = "";

        if (!response.WasSuccessful)
        {
            // With errorText "Save failed", the description becomes "Save failed", a newline, then
            // the status-code message; a blank errorText leaves the status message alone.
            text = response.StatusCode.GetLocalizedMessage();
            if (!string.IsNullOrWhiteSpace(errorText))
            {
                text = $"{errorText}{Environment.NewLine}{text}";
            }

            ViewLocalizationManager localizationManager = ViewLocalizationManager.Instance;
            // A code of 0 adds no error-code line to the details.
            if(response.RequestSpecificErrorCode!=0)
                details = string.Format(localizationManager.UiCulture ,
                                        localizationManager.DIAG_RESPONSE_ERROR_CODE ,
                                        response.RequestSpecificErrorCode);

            // The debug message is added only when flagged and non-blank. If an error-code line
            // already exists, an empty line separates the two.
            if (response.DoShowDebugMessage && !string.IsNullOrWhiteSpace(response.DebugMessage))
            {
                if (!string.IsNullOrWhiteSpace(details))
                {
                    details = $"{details}{Environment.NewLine}{Environment.NewLine}";
                }
                details += string.Format(localizationManager.UiCulture ,
                                        localizationManager.DIAG_RESPONSE_DEBUG_MESSAGE ,
                                         response.DebugMessage);
            }
        }

        // From backend
        if (response.Message != null)
        {
            // Applies to successful and failed responses alike, replacing the description only
            // when the lookup returns non-blank text, and leaves details untouched.
            string? asString = SimpleIoc.Default.GetInstance<ILanguageManager>().GetString(response.Message, response.MessageCacheKey);
            if (!string.IsNullOrWhiteSpace(asString))
            {
                text = asString;
            }
        }

        builder.SetDescription(text);
        builder.SetDetails(details);

        return builder;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.WindowTitle"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetTitle(string title){
        // Each setter overwrites any earlier value, so the last call wins, including one made
        // after a factory preset.
        _windowTitle = title;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.MessageSeverity"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetSeverity(Severity severity){
        _messageSeverity = severity;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.Description"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetDescription(string description){
        _description = description;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.Details"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetDetails(string details){
        _details = details;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.FailureCause"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetException(Exception cause){
        // Only FromUnhandledException sets this among the factories here; the others leave the
        // cause null.
        _failureCause = cause;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.DisplayButtons"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetDisplayButtons(MessageBoxButton buttons){
        _displayButtons = buttons;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.DoDarkenBackground"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetDoDarkenBackground(bool doDarkenBackground){
        _doDarkenBackground = doDarkenBackground;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.AllowMinimize"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetAllowMinimize(bool allowMinimize) {
        _allowMinimize = allowMinimize;
        return this;
    }

    /// <summary>
    /// Sets <see cref="GenericDialogViewModel.OwnerDialog"/>
    /// </summary>
    public GenericDialogViewModelBuilder SetOwnerDialog(IWindowDialog ownerDialog) {
        _ownerDialog = ownerDialog;
        return this;
    }

    /// <summary>
    /// Each call creates a new view model from the current values, so one builder can produce
    /// several dialogs.
    /// </summary>
    public GenericDialogViewModel Build() => new GenericDialogViewModel(
        string.IsNullOrWhiteSpace(_windowTitle) ? ViewLocalizationManager.Instance.TXT_DIAG_FALLBACK_TITLE : _windowTitle,
        _messageSeverity,
        _description,
        _displayButtons,
        _details,
        _failureCause,
        _doDarkenBackground,
        _allowMinimize,
        _ownerDialog);
}
