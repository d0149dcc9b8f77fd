/*
 * Lets the user pick a license file and check it, then register it, start demo mode or fall back
 * to read-only mode. A private temporary license handler holds the license under test.
 * OnResumeAsync loads any saved license into it, and UpdateLicenseFields turns its CheckLicense
 * result into a message, a severity and three availability flags for the view. Only
 * RegisterLicenseCommand touches the application-wide handler from SimpleIoc, by transferring the
 * checked license to it and saving it. The closing commands complete Completion with Ok for
 * registration, Yes for demo or read-only mode, and Cancel otherwise.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ZENROVEX.MVVM.Command;
using ZENROVEX.MVVM.Navigation;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Common.Licensing;
using Visualization.App.Model.Common.Licensing;
using Visualization.App.Utils;
using Visualization.App.View.Dialog;
using Visualization.App.View.Dialog.Licensing;
using Visualization.App.ViewModel.Dialog.Generic;
using Plugin.Common.View.Dialog;
using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Dialog.Licensing
{
    /// <summary>
    /// The ViewModel for the <see cref="SelectLicenseDialog"/>
    /// </summary>
    class SelectLicenseDialogViewModel : AbstractDialogViewModel
    {
        /// <summary>
        /// Every check, load, demo and read-only call in this dialog goes to this instance through
        /// SoftwareLicenseHandler; the application-wide handler changes only on registration.
        /// </summary>
        private readonly TemporarySoftwareLicenseHandler _temporarySoftwareHandler = new TemporarySoftwareLicenseHandler(true);

        /// <summary>
        /// True when the constructor got a non-blank message; the first resume then keeps that
        /// message instead of one derived from the license, and clears the flag.
        /// </summary>
        private bool _doShowCustomMessageOnResume;
        private string _licenseFilePath;

        private bool _visualizationLicenseAvailableAndValid;
        private bool _licenseInformationAvailable;
        private bool _demoModeAvailable;

        private string _message;
        private Severity _backingFieldMessageSeverity = Severity.Warning;

        private IAsyncCommand _openFileDialogCommand;
        private IAsyncCommand _registerLicenseCommand;
        private IAsyncCommand _demoModeCommand;
        private IAsyncCommand _backingFieldReadOnlyModeCommand;
        private IAsyncCommand _cancelCommand;

        public SelectLicenseDialogViewModel(string message = null) : base(null)
        {
            // A whitespace-only message leaves the flag false, so it is stored but then
            // overwritten by the license-derived message on the first resume.
            this._doShowCustomMessageOnResume = !string.IsNullOrWhiteSpace(message);
            this.Message = message ?? string.Empty;
        }

        private void UpdateLicenseFields(bool doUpdateMessage)
        {
            // Re-checks the temporary handler on each call; the flags below are refreshed even
            // when doUpdateMessage is false, and only the message and severity are kept.
            LicenseResult currentVisualizationLicense = this.SoftwareLicenseHandler.CheckLicense();
            if (doUpdateMessage)
            {
                // Each known result maps to a localized hint and a severity; Valid clears the
                // message and resets the severity to the Warning default. An unhandled result is
                // logged and leaves the previous message and severity in place.
                switch (currentVisualizationLicense)
                {
                    case LicenseResult.Invalid:
                        this.Message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_INVALID;
                        this.MessageSeverity = Severity.Exception;
                        break;
                    case LicenseResult.Expired:
                        this.Message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_EXPIRED;
                        this.MessageSeverity = Severity.Error;
                        break;
                    case LicenseResult.NoVisualizationPermission:
                        this.Message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NO_VISU_PERMISSION;
                        this.MessageSeverity = Severity.Error;
                        break;
                    case LicenseResult.VersionIncompatible:
                        this.Message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_INCOMPATIBLE_VERSION;
                        this.MessageSeverity = Severity.Error;
                        break;
                    case LicenseResult.CompatiblePermissionButCommercialOnly:
                        this.Message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NOT_ALLOWED;
                        this.MessageSeverity = Severity.Exception;
                        break;
                    case LicenseResult.NotFound:
                        this.Message = ViewLocalizationManager.Instance.TXT_HINT_LICENSE_NOT_FOUND;
                        this.MessageSeverity = Severity.Warning;
                        break;
                    case LicenseResult.Valid:
                        this.Message = string.Empty;
                        this.MessageSeverity = Severity.Warning;
                        break;
                    default:
                        this.Logger.Warn($"[{nameof(SelectLicenseDialogViewModel)}.{nameof(UpdateLicenseFields)}] Case {currentVisualizationLicense} not handled.");
                        break;
                }
            }

            this.VisualizationLicenseAvailableAndValid = currentVisualizationLicense == LicenseResult.Valid;
            // True for every result except NotFound, so an Expired license, for example, still
            // counts as available information while VisualizationLicenseAvailableAndValid is
            // false.
            this.LicenseInformationAvailable = currentVisualizationLicense != LicenseResult.NotFound;
            this.DemoModeAvailable = this.SoftwareLicenseHandler.IsDemoAvailable();
        }

        /// <summary>
        /// Gets or sets the file path from which the license was loaded most recently.
        /// </summary>
        public string LicenseFilePath
        {
            get => this._licenseFilePath;
            set
            {
                // These setters raise PropertyChanged only when the value differs, so repeated
                // UpdateLicenseFields calls with the same result don't notify the view.
                if (this._licenseFilePath == value) return;
                this._licenseFilePath = value;
                this.RaisePropertyChanged();
            }
        }

        public bool VisualizationLicenseAvailableAndValid
        {
            get => this._visualizationLicenseAvailableAndValid;
            private set
            {
                if (this._visualizationLicenseAvailableAndValid == value) return;
                this._visualizationLicenseAvailableAndValid = value;
                this.RaisePropertyChanged();
            }
        }

        public bool LicenseInformationAvailable
        {
            get => this._licenseInformationAvailable;
            set
            {
                if (this._licenseInformationAvailable == value) return;
                this._licenseInformationAvailable = value;
                this.RaisePropertyChanged();
            }
        }

        public ISoftwareLicenseHandler SoftwareLicenseHandler => this._temporarySoftwareHandler;

        public bool DemoModeAvailable
        {
            get => this._demoModeAvailable;
            set
            {
                if (this._demoModeAvailable == value) return;
                this._demoModeAvailable = value;
                this.RaisePropertyChanged();
            }
        }

        public string Message
        {
            get => this._message;
            set
            {
                if (this._message == value) return;
                this._message = value;
                this.RaisePropertyChanged();
            }
        }

        public Severity MessageSeverity
        {
            get => this._backingFieldMessageSeverity;
            set
            {
                if (this._backingFieldMessageSeverity == value) return;
                this._backingFieldMessageSeverity = value;
                this.RaisePropertyChanged();
            }
        }

        public IAsyncCommand OpenFileDialogCommand
        {
            // The file filter comes from the language manager resolved through SimpleIoc. Only a
            // dialog result of Ok loads the chosen file, in this order: the path is stored, the
            // license is loaded into the temporary handler, and the message and flags are
            // recomputed from the new check.
            get => this._openFileDialogCommand ??= new AsyncCommand(() =>
                                                  {
                                                      string filterFileDialogLicense = SimpleIoc.Default
                                                          .GetInstance<ILanguageManager>()
                                                          .GetString("TXT_LICENSE_OPEN_FILE_FILTER");
                                                      OpenFileDialog fileDialog = new OpenFileDialog
                                                                                  {
                                                                                      Filter = filterFileDialogLicense
                                                                                  };
                                                      if (fileDialog.ShowDialogCentered() == DialogResult.Ok)
                                                      {
                                                          this.LicenseFilePath = fileDialog.FileName;
                                                          this.SoftwareLicenseHandler.LoadLicense(fileDialog.FileName);

                                                          this.UpdateLicenseFields(true);
                                                      }
                                                  }, this);
        }

        public IAsyncCommand RegisterLicenseCommand
            => this._registerLicenseCommand ??= new AsyncCommand(() =>
                                                {
                                                    // Registration requires the temporary handler to
                                                    // hold a Valid license; otherwise the command throws
                                                    // before completing, and the dialog stays open.
                                                    if (this._temporarySoftwareHandler.CheckLicense() != LicenseResult.Valid)
                                                    {
                                                        throw new InvalidOperationException("No valid license file to save.");
                                                    }

                                                    ISoftwareLicenseHandler currentSoftwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
                                                    // The checked license is copied to the
                                                    // application-wide handler, which saves it; the
                                                    // temporary handler also saves before the dialog
                                                    // completes with Ok.
                                                    this._temporarySoftwareHandler.TransferLicenseTo(currentSoftwareLicenseHandler);

                                                    currentSoftwareLicenseHandler.SaveLicenseInSystem();

                                                    this.SoftwareLicenseHandler.SaveLicenseInSystem();

                                                    this.Completion?.TrySetResult(DialogResult.Ok);
                                                }, this);

        public IAsyncCommand DemoModeCommand
            => this._demoModeCommand ??= new AsyncCommand(() =>
                                           {
                                               // UseDemoMode reports whether demo mode could start;
                                               // on false the dialog stays open so the user can
                                               // choose another option.
                                               if (this.SoftwareLicenseHandler.UseDemoMode())
                                               {
                                                   this.Completion?.TrySetResult(DialogResult.Yes);
                                               }
                                           }, this);

        public IAsyncCommand ReadOnlyModeCommand
            => this._backingFieldReadOnlyModeCommand ??= new AsyncCommand(() =>
                                                         {
                                                             // Unlike demo mode, read-only mode completes
                                                             // unconditionally and with the same Yes result, so a
                                                             // caller cannot tell the two apart from the
                                                             // DialogResult alone.
                                                             this.SoftwareLicenseHandler.UseReadonlyMode();

                                                             this.Completion?.TrySetResult(DialogResult.Yes);
                                                         }, this);

        public IAsyncCommand CancelCommand => this._cancelCommand ??= new AsyncCommand(() => { this.Completion?.TrySetResult(DialogResult.Cancel); }, this);

        public override Task OnResumeAsync()
        {
            this.LogOnResume();

            // Loads the saved license only if none is loaded yet, so a file picked earlier isn't
            // replaced on a later resume. A failed load is logged and swallowed, and
            // UpdateLicenseFields then reports whatever the handler's check returns.
            if (!this.SoftwareLicenseHandler.IsLicenseLoaded)
            {
                try
                {
                    this.SoftwareLicenseHandler.LoadSavedLicense();
                }
                catch (Exception e)
                {
                    this.Logger.Error($"[{nameof(SelectLicenseDialogViewModel)}.{nameof(this.OnResumeAsync)}] Failed to load license.", e);
                }
            }

            // The custom message replaces the derived one on the first resume only; clearing the
            // flag makes every later resume show the current license state.
            this.UpdateLicenseFields(!this._doShowCustomMessageOnResume);
            this._doShowCustomMessageOnResume = false;

            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            this.LogOnSuspend();
            return Task.CompletedTask;
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_LICENSE;
    }
}
