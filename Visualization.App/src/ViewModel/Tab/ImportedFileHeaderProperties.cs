/*
 * Exposes a SourceTabViewModel's import file header, configuration transfer view model and header
 * expanded state under its own property names for binding. Reads and writes go straight through to
 * the source, and the source's change notifications are raised again under the matching names
 * here.
 */
using System.ComponentModel;
using GalaSoft.MvvmLight;
using Visualization.App.Model.Common.ImportExport;
using Visualization.App.ViewModel.SubContent.Configuration.Transfer;

namespace Visualization.App.ViewModel.Tab
{
    internal class ImportedFileHeaderProperties : ViewModelBase
    {
        private readonly SourceTabViewModel _source;

        public ImportedFileHeaderProperties(SourceTabViewModel source)
        {
            _source = source;

            // The wrapper keeps no copies of its own, so this subscription is the only way bound
            // views learn of source changes.
            _source.PropertyChanged += SourceOnPropertyChanged;
        }

        public FileHeader FileHeader => _source.ImportFileHeader;

        public ConfigurationTransferViewModel TransferViewModel => _source.ConfigurationTransferViewModel;

        public bool IsFileHeaderExpanded
        {
            get => _source.IsFileHeaderExpanded;
            set => _source.IsFileHeaderExpanded = value;
        }

        private void SourceOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(_source.ImportFileHeader):
                    RaisePropertyChanged(nameof(FileHeader));
                    break;
                case nameof(_source.ConfigurationTransferViewModel):
                    RaisePropertyChanged(nameof(TransferViewModel));
                    break;
                case nameof(_source.IsFileHeaderExpanded):
                    RaisePropertyChanged(nameof(IsFileHeaderExpanded));
                    break;
            }
        }
    }
}
