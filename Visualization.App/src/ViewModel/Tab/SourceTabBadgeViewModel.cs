/*
 * Describes a small badge shown on a source tab, pairing an SVG icon path with a tint brush key
 * for one of four badge kinds. Instances come only from the CreateBadge factory, which maps each
 * kind to a fixed icon and brush. Both values can still be changed afterwards and notify bindings
 * when they do, while the kind itself never changes.
 */
using System;
using System.Threading.Tasks;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.ViewModel.SubContent.Configuration.Transfer;

namespace Visualization.App.ViewModel.Tab
{
    internal class SourceTabBadgeViewModel : BaseViewModel
    {
        private string _backingFieldSvgIconPath;
        private string _backingFieldTintBrushKey;

        private SourceTabBadgeViewModel(string svgIconPath, string tintBrushKey, BadgeType type) : base(null)
        {
            _backingFieldSvgIconPath = svgIconPath;
            _backingFieldTintBrushKey = tintBrushKey;

            Type = type;
        }

        /// <summary>
        /// Example: BadgeType.Forcing yields icon UI_ForceOn tinted with OkGreen. Any value outside
        /// the four enum members, such as a cast integer, throws ArgumentOutOfRangeException.
        /// </summary>
        public static SourceTabBadgeViewModel CreateBadge(BadgeType badgeType)
        {
            switch (badgeType)
            {
                case BadgeType.ConnectionStatus:
                    return new SourceTabBadgeViewModel("INFO_Error", "AlarmRed", badgeType);
                case BadgeType.Forcing:
                    return new SourceTabBadgeViewModel("UI_ForceOn", "OkGreen", badgeType);
                case BadgeType.ReloadingComponents:
                    return new SourceTabBadgeViewModel("UI_Update", "ReloadComponentsBadgeColorBrush", badgeType);
                case BadgeType.ImportedFile:
                    return new SourceTabBadgeViewModel("UI_File", "FileBadgeColorBrush", badgeType);
                default:
                    throw new ArgumentOutOfRangeException(nameof(badgeType), "Badge for the given type not implemented!");
            }
        }

        public BadgeType Type { get; }

        public string SvgIconPath
        {
            get => _backingFieldSvgIconPath;
            set
            {
                // Skips the assignment and the notification when the value is unchanged, so
                // setting the same path twice raises PropertyChanged only once.
                if(Equals(_backingFieldSvgIconPath, value)) return;
                _backingFieldSvgIconPath = value;
                RaisePropertyChanged();
            }
        }
        public string TintBrushKey
        {
            get => _backingFieldTintBrushKey;
            set
            {
                if (Equals(_backingFieldTintBrushKey, value)) return;
                _backingFieldTintBrushKey = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Badges have no work to start or stop, so resume and suspend complete at once.
        /// </summary>
        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        public enum BadgeType
        {
            Forcing,
            ConnectionStatus,
            ReloadingComponents,
            ImportedFile
        }
    }
}
