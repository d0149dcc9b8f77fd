using System;

namespace Visualization.App.Annotations;

/// <summary>
/// Specify usage kind
/// </summary>
[Flags]
public enum ImplicitUseKindFlags
{
    /// <summary>
    /// 1 | 2 | 4 = 7.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

    Access = 1,

    /// <summary>
    /// Elements marked with attribute: Assume the symbol is assigned to at construction time
    /// </summary>
    Assign = 2,

    InstantiatedWithFixedConstructorSignature = 4,

    InstantiatedNoFixedConstructorSignature = 8,
}

/// <summary>
/// Specify what is considered to be used implicitly for marked elements
/// </summary>
[Flags]
public enum ImplicitUseTargetFlags
{
    Default = Itself,

    Itself = 1,

    /// <summary>
    /// Members of entity marked with attribute are usages of marked element
    /// </summary>
    Members = 2,

    /// <summary>
    /// Inheritors of entity marked with attribute are usages of marked element
    /// </summary>
    WithInheritors = 4,

    /// <summary>
    /// 1 | 2 = 3.
    /// </summary>
    WithMembers = Itself | Members
}

public enum AssertionConditionType
{
    IS_TRUE = 0,

    IS_FALSE = 1,

    IS_NULL = 2,

    IS_NOT_NULL = 3
}

[Flags]
public enum CollectionAccessType
{
    None = 0,

    Read = 1,

    ModifyExistingContent = 2,

    /// <summary>
    /// 4 | 2 = 6, so UpdatedContent also carries the ModifyExistingContent bit.
    /// </summary>
    UpdatedContent = 4 | ModifyExistingContent,
}
