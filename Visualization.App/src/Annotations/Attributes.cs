using System;

namespace Visualization.App.Annotations;

// The JetBrains code-analysis attributes the app's files use from this namespace; they only mark
// code for the analyzer and do nothing at run time.

/// <summary>
/// The marked element's value is never null.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event |
                AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.GenericParameter)]
public sealed class NotNullAttribute : Attribute
{
}

/// <summary>
/// The marked element's value may be null.
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
                AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event |
                AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.GenericParameter)]
public sealed class CanBeNullAttribute : Attribute
{
}

/// <summary>
/// The marked method raises INotifyPropertyChanged.PropertyChanged for the named property.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
{
}
