/*
 * Explains why a boiler connection is not licensed: it compares the boiler's manufacturer and
 * boiler ids with a list of allowed controller ids, and it counts open connections against the
 * multi-session permission. The constructor formats the ids as invariant-culture strings, shows -1
 * as a dash, and decides the id licensing once. OnResumeAsync gets the connections manager from
 * SimpleIoc and sets the connection count and the limit flag, so those two values mean nothing
 * until the dialog has been resumed. The copy command builds a plain-text report from these same
 * properties and puts it on the clipboard, and the close command resolves the dialog with OK.
 */
using Communication.Common.Api.Requests.Info;
using Communication.Manager;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZENROVEX.MVVM.Command;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.View.Helper.ValueConverters;

namespace Visualization.App.ViewModel.Dialog.Connections
{
    internal class InsufficientLicensedConnectionDialogViewModel : View.Dialog.AbstractDialogViewModel
    {
        /// <summary>
        /// Shown in place of any manufacturer, boiler or customer id whose value is -1.
        /// </summary>
        private const string NOT_SET_STRING_REPRESENTATION = "–";

        public string ManufacturId { get; }

        public string BoilerId { get; }

        public string CustomerId { get; }


        /// <summary>
        /// A null or empty list means no id restriction, both here and in the licensing check.
        /// </summary>
        public IReadOnlyList<string> AllowedControllerIds { get; }

        /// <summary>
        /// With a null list, the lifted comparison on a null count gives false, so a null list
        /// counts as unrestricted.
        /// </summary>
        public bool HasControllerIdRestriction => this.AllowedControllerIds?.Count > 0;

        public bool IsMultiSessionAllowed { get; }

        private int _backingFieldCurrentAmountOfConnections = 0;
        public int CurrentAmountOfConnections
        {
            get
            {
                return this._backingFieldCurrentAmountOfConnections;
            }
            private set
            {
                this.SetBackingField(ref this._backingFieldCurrentAmountOfConnections, value);
            }
        }

        private bool _backingFieldIsCurrentConnectionLimitReached = false;
        public bool IsCurrentConnectionLimitReached
        {
            get
            {
                return _backingFieldIsCurrentConnectionLimitReached;
            }
            set
            {
                this.SetBackingField(ref this._backingFieldIsCurrentConnectionLimitReached, value);
            }
        }

        private bool _backingFieldIsUnlicensedManufactureAndBoilerId;

        public bool IsUnlicensedManufactureAndBoilerId
        {
            get
            {
                return this._backingFieldIsUnlicensedManufactureAndBoilerId;
            }
            set
            {
                this.SetBackingField(ref this._backingFieldIsUnlicensedManufactureAndBoilerId, value);
            }
        }

        /// <summary>
        /// Id licensing is decided once from the values passed in and is not checked again later;
        /// only the connection count is refreshed on resume.
        /// </summary>
        public InsufficientLicensedConnectionDialogViewModel(BoilerInformation boilerInformation, CustomerInformation customerInformation, IReadOnlyList<string> allowedControllerIds, bool isMultipleConnectionsAllowed)
            : base(null)
        {
            this.AllowedControllerIds = allowedControllerIds;
            this.IsMultiSessionAllowed = isMultipleConnectionsAllowed;

            var manufacturId = boilerInformation.ManufacturerId;
            // For example, a manufacturer id of 4711 is shown as "4711", and -1 is shown as the
            // dash. The boiler and customer ids below follow the same rule.
            this.ManufacturId = manufacturId != -1 ? manufacturId.ToString(CultureInfo.InvariantCulture) : NOT_SET_STRING_REPRESENTATION;

            var boilerId = boilerInformation.BoilerId;
            this.BoilerId = boilerId != -1 ? boilerId.ToString(CultureInfo.InvariantCulture) : NOT_SET_STRING_REPRESENTATION;

            var customerId = customerInformation.CustomerNumber;
            this.CustomerId = customerId != -1 ? customerId.ToString(CultureInfo.InvariantCulture) : NOT_SET_STRING_REPRESENTATION;

            // The flag is inverted, so it is true only when a restriction list exists and neither
            // id matches any of its entries.
            this.IsUnlicensedManufactureAndBoilerId = !CheckIfAnyIdIsLicensed(boilerInformation, allowedControllerIds);
        }

        public override string WindowTitle => ViewLocalizationManager.Instance.TXT_BOILER_PLANT_IDENTIFICATION;

        public override Task OnResumeAsync()
        {
            var connectionsManager = SimpleIoc.Default.GetInstance<IBoilerConnectionsManager>();
            // For example, one available connection gives a count of 2.
            this.CurrentAmountOfConnections = connectionsManager.AvailableConnections.Count + 1;      // as this VM is reached from Online menu, some device is connected. We need to include this connection into the check
            // The limit counts as reached only when multi-session is not allowed and more than one
            // connection is counted. A count of 2 under a single-session license gives true, while
            // with multi-session allowed the flag is always false.
            this.IsCurrentConnectionLimitReached = !this.IsMultiSessionAllowed && this.CurrentAmountOfConnections > 1;

            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        private IAsyncCommand _backingFieldCopyInformationToClipboardCommand;
        public IAsyncCommand CopyInformationToClipboardCommand
        {
            get
            {
                return this._backingFieldCopyInformationToClipboardCommand ??
                    (this._backingFieldCopyInformationToClipboardCommand = new AsyncCommand(() =>
                    {
                        // The report has a title, a separator line, the active and allowed
                        // connection counts, the boiler plant ids, and then a license section that
                        // lists the allowed controller ids.
                        var builder = new StringBuilder();

                        var viewLocalization = ViewLocalizationManager.Instance;

                        builder.AppendLine(viewLocalization.TXT_BOILER_PLANT_IDENTIFICATION);
                        builder.AppendLine("----------------------------------------------");

                        var labelConverter = new RequiredInputLabelConverter();
                        builder.Append(labelConverter.FormatLabel(viewLocalization.TXT_ACTIVE_CONNECTIONS, false)).Append(": ").AppendLine(this.CurrentAmountOfConnections.ToString());
                        // The allowed count prints as the localized "unlimited" text or the
                        // literal "1", which matches the single-session rule in OnResumeAsync.
                        builder.Append(viewLocalization.TXT_ALLOWED_CONNECTIONS).Append(": ").AppendLine(this.IsMultiSessionAllowed ? viewLocalization.TXT_UNLIMITED : "1");
                        builder.AppendLine("----------------------------------------------");
                        builder.Append(viewLocalization.TXT_BOILER_PLANT).AppendLine(":").AppendLine();
                        builder.Append(labelConverter.FormatLabel(viewLocalization.TXT_PROTMETA_MANUFACTURER_NR, false)).Append(": ").AppendLine(this.ManufacturId);
                        builder.Append(labelConverter.FormatLabel(viewLocalization.TXT_PROTMETA_BOILER_NR, false)).Append(": ").AppendLine(this.BoilerId);
                        builder.Append(labelConverter.FormatLabel(viewLocalization.TXT_PROTMETA_CUSTOMER_NR, false)).Append(": ").AppendLine(this.CustomerId);

                        builder.AppendLine("----------------------------------------------");
                        builder.Append(viewLocalization.TXT_LICENSE).AppendLine(":").AppendLine();
                        builder.Append(viewLocalization.TXT_ALLOWED_EQUIPMENT_BOILER_IDS).Append(": ");

                        // With a restriction, each allowed id goes on its own line after " - ",
                        // exactly as stored and not trimmed; without one, the lowercased "all"
                        // text goes on the same line as its label.
                        if (this.HasControllerIdRestriction)
                        {
                            builder.AppendLine();
                            foreach (var id in this.AllowedControllerIds)
                            {
                                builder.Append(" - ").AppendLine(id);
                            }
                        }
                        else
                            builder.AppendLine(viewLocalization.TXT_ALL.ToLowerInvariant());

                        var text = builder.ToString();
                        // Opening the clipboard can fail while another process holds it; the
                        // failure is logged, the command still completes, and no text is copied.
                        try
                        {
                            Clipboard.SetText(text);
                        }
                        catch (Exception ex)
                        {
                            this.Logger.Error("[CopyInformationToClipboardCommand] Failed to set text on Clipboard: " + ex.Message);
                        }
                    }, this));
            }
        }

        private IAsyncCommand _backingFieldCloseDialogCommand;
        public IAsyncCommand CloseDialogCommand
        {
            get
            {
                // Close always resolves with OK. It does nothing if no completion is assigned, and
                // TrySetResult ignores repeated clicks.
                return this._backingFieldCloseDialogCommand ?? (this._backingFieldCloseDialogCommand = new AsyncCommand(() => { this.Completion?.TrySetResult(ZENROVEX.MVVM.Navigation.DialogResult.OK); }, this));
            }
        }

        /// <summary>
        /// Returns true when there is no restriction. Otherwise it trims each entry and compares
        /// it, as an exact string, with the ids written in invariant decimal, skipping any id that
        /// is -1. For example, with the entries " 4711 " and "99" and a manufacturer id of 4711,
        /// the first entry matches. An entry "04711" would not match, because only the strings are
        /// compared.
        /// </summary>
        private static bool CheckIfAnyIdIsLicensed(BoilerInformation boilerInfo, IReadOnlyList<string> restrictedControllerIds)
        {
            if (restrictedControllerIds == null || restrictedControllerIds.Count == 0)
                return true;

            foreach (var restrictedId in restrictedControllerIds)
            {
                var restrictedIdTrimmed = restrictedId.Trim();
                if (boilerInfo.ManufacturerId != -1)
                {
                    var manufacturerIdAsString = boilerInfo.ManufacturerId.ToString(CultureInfo.InvariantCulture);
                    if (manufacturerIdAsString == restrictedIdTrimmed)
                        return true;
                }

                if (boilerInfo.BoilerId != -1)
                {
                    var controllerNoAsString = boilerInfo.BoilerId.ToString(CultureInfo.InvariantCulture);
                    if (controllerNoAsString == restrictedIdTrimmed)
                        return true;
                }
            }

            return false;
        }
    }
}
