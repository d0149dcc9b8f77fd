/*
 * Chooses the WPF data template for a counter value. Both templates are looked up once by resource
 * key when the selector is created. SelectTemplate then returns the progress template for a
 * CounterValueWithProgressViewModel and the default template for any other item.
 */
using Logging;
using System;
using System.Windows;
using System.Windows.Controls;
using Visualization.App.ViewModel.SubContent.Diagnosis.Counters;

namespace Visualization.App.View.SubContent.Diagnosis.Counters
{
    internal class CounterValueDataTemplateSelector : DataTemplateSelector
    {
        private const string DEFAULT_TEMPLATE_KEY = "CounterValueDefaultDataTemplate";
        private const string PROGRESS_TEMPLATE_KEY = "CounterValueProgressDataTemplate";

        #region [Field(s)]

        private readonly DataTemplate _defaultTemplate;
        private readonly DataTemplate _progressTemplate;

        #endregion

        public CounterValueDataTemplateSelector()
        {
            // Templates are resolved once, so the application resources must already hold both
            // keys; a resource that is not a DataTemplate leaves its field null.
            _defaultTemplate = Application.Current.FindResource(DEFAULT_TEMPLATE_KEY) as DataTemplate;
            _progressTemplate = Application.Current.FindResource(PROGRESS_TEMPLATE_KEY) as DataTemplate;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is not CounterValueViewModel)
            {
                // Items that are not counter values, including null, get the default template, or
                // the base result when that template is null.
                return _defaultTemplate ?? base.SelectTemplate(null, container);
            }

            try
            {
                var counterValueViewModel = item as CounterValueWithProgressViewModel;
                return counterValueViewModel != null
                ? _progressTemplate
                : _defaultTemplate;
            }
            catch (Exception ex)
            {
                // Failures are logged as fatal and answered with a fallback template rather than
                // rethrown.
                Logger.Default().Fatal($"[{nameof(CounterValueDataTemplateSelector)}.{nameof(SelectTemplate)}] An exception occurred.", ex);
                return _defaultTemplate ?? base.SelectTemplate(item, container);
            }
        }
    }
}
