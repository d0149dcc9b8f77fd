/*
 * Decides whether to remind the user of an expiring software license, from the whole days left and
 * the day count the user last acknowledged. The fixed thresholds split the last 30 days into
 * windows, and a reminder is shown once per window. The acknowledged count is kept in, and saved
 * through, the settings model. Both collaborators come from the default SimpleIoc container in the
 * constructor, so they must be registered before an instance is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Licensing;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Settings;

namespace Visualization.App.Model.Common.Licensing
{
    /// <summary>
    /// Provides a class that is responsible for reminding the user of expiring software licenses.
    /// </summary>
    internal class SoftwareLicenseExpirationReminder
    {
        private readonly ISoftwareLicenseHandler _softwareLicenseHandler;
        private readonly ISettingsModel _settingsModel;
        /// <summary>
        /// Thresholds in descending order; GetReminderWindow relies on this order when it takes the
        /// last value at or above a count and the first value below it.
        /// </summary>
        private readonly IReadOnlyList<int> _reminderDays = new List<int>()
        {
            30, 14, 7, 6, 5, 4, 3, 2, 1, 0
        };
        public SoftwareLicenseExpirationReminder()
        {
            _softwareLicenseHandler = SimpleIoc.Default.GetInstance<ISoftwareLicenseHandler>();
            _settingsModel = SimpleIoc.Default.GetInstance<ISettingsModel>();
        }
        public bool ShouldShowReminder(DateTime testDate, out int remainingDays)
        {
            remainingDays = GetRemainingDays(testDate);
            // Negative covers an expired license and also the int.MinValue returned when no
            // license is loaded, so neither ever gets a reminder.
            if (remainingDays < 0)
            {
                return false;
            }

            var maximumDays = _reminderDays.Max();
            if (remainingDays > maximumDays)
            {
                return false;
            }

            var acknowledgedDays = _settingsModel.AppSettings.AcknowledgedSoftwareLicenseExpiryDays;
            // A negative stored value, as written by ResetAcknowledgedReminder, means nothing is
            // acknowledged yet, so any count from 0 to 30 shows the reminder.
            if (acknowledgedDays < 0)
            {
                return true;
            }

            // Example: acknowledged at 20 gives window (30, 14), and 10 days left gives (14, 7);
            // since 14 >= 14 the reminder shows. Acknowledged at 14 also gives (14, 7), so it
            // stays hidden until 7 days are left, whose window is (7, 6).
            var acknowledgedWindow = GetReminderWindow(remainingDays);
            var remainingWindow = GetReminderWindow(acknowledgedDays);
            return ShouldShowReminder(acknowledgedWindow, remainingWindow);
        }
        public void SaveReminderAcknowledged(int acknowledgedDays)
        {
            // Values above 30 are rejected; negatives pass, which is how -1 is stored as the reset
            // marker.
            if (acknowledgedDays > _reminderDays.Max())
                throw new ArgumentOutOfRangeException(nameof(acknowledgedDays), "The maximum allowed value is " + _reminderDays.Max());
            _settingsModel.AppSettings.AcknowledgedSoftwareLicenseExpiryDays = acknowledgedDays;
            _settingsModel.SaveSettings();
        }
        public void ResetAcknowledgedReminder()
        {
            SaveReminderAcknowledged(-1);
        }
        private int GetRemainingDays(DateTime testDate)
        {
            if (!_softwareLicenseHandler.IsLicenseLoaded)
            {
                return int.MinValue;
            }

            var fileLicenseVisualization4 = _softwareLicenseHandler.LicenseFileVisualization4;
            if (fileLicenseVisualization4 != null && !string.IsNullOrWhiteSpace(fileLicenseVisualization4.MaxVersion))
            {
                return int.MaxValue;
            }

            var licenseExpiryDate = _softwareLicenseHandler.LicenseValidity?.DateOfExpiry;
            if (!licenseExpiryDate.HasValue)
            {
                return int.MaxValue;
            }

            // Both dates are cut to midnight so the time of day never counts: an expiry on the
            // 20th, checked at any hour on the 13th, gives 7.
            var date = licenseExpiryDate.Value.Date;
            testDate = testDate.Date;
            var tempDays = date.Subtract(testDate).TotalDays;
            return Convert.ToInt32(Math.Round(tempDays, 0));
        }
        /// <summary>
        /// Returns the smallest threshold at or above the count and the largest one below it, with
        /// int.MaxValue or int.MinValue when there is none; 0 gives (0, int.MinValue) and 1 gives
        /// (1, 0).
        /// </summary>
        private (int, int) GetReminderWindow(int remainingDays)
        {
            var bigs = int.MaxValue;
            var smaller = int.MinValue;
            if (_reminderDays.Any(x => x >= remainingDays))
            {
                bigs = _reminderDays.Last(x => x >= remainingDays);
            }
            if (_reminderDays.Any(x => x < remainingDays))
            {
                smaller = _reminderDays.First(x => x < remainingDays);
            }
            if (bigs < smaller)
            {
                throw new ArithmeticException($"Invalid calculated range {bigs}-{smaller} for argument: {remainingDays}");
            }
            return (bigs, smaller);
        }
        private static bool ShouldShowReminder((int bigs, int smaller) notifyWindow, (int bigs, int smaller) acknowledgedWindow)
        {
            if (acknowledgedWindow.smaller >= notifyWindow.bigs)
            {
                return true;
            }
            return false;
        }
    }
}
