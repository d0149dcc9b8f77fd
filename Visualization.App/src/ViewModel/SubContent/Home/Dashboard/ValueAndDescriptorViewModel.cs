/*
 * Wraps one ValueAndDescriptor for display and raises a change notification for it after an update
 * reports a change or after a reset. Resume and suspend do nothing, so the owning tile manages the
 * subscriptions.
 */
using Communication.Common.Values;
using System;
using System.Threading.Tasks;

namespace Visualization.App.ViewModel.SubContent.Home.Dashboard
{
    internal class ValueAndDescriptorViewModel : BaseViewModel
    {
        public ValueAndDescriptorViewModel(ValueAndDescriptor valueAndDescriptor)
            : base(null)
        {
            ValueAndDescriptor = valueAndDescriptor ?? throw new ArgumentNullException(nameof(valueAndDescriptor));
        }

        public ValueAndDescriptor ValueAndDescriptor { get; }

        public override Task OnResumeAsync()
        {
            return Task.CompletedTask;
        }

        public override Task OnSuspendAsync()
        {
            return Task.CompletedTask;
        }

        public void UpdateValue(IValue value)
        {
            // The by-ref parameter is local, so a replacement made inside does not reach the
            // caller.
            if (ValueAndDescriptor.UpdateValue(ref value))
            {
                RaisePropertyChanged(nameof(ValueAndDescriptor));
            }
        }

        public void ResetValues()
        {
            ValueAndDescriptor.ResetValues();
            // Raised unconditionally, unlike in UpdateValue.
            RaisePropertyChanged(nameof(ValueAndDescriptor));
        }
    }
}
