using Visualization.App.Model.Common.Localization;

namespace Visualization.App.ViewModel.Helper;

/// <summary>
///     Enthält 2 Expansion-States. Einmal den Standardzustand und den beim suchen.
/// </summary>
internal class ExpansionState : BaseViewModel
{
    private bool _backingFieldIsExpandedDefaultState;
    private bool _backingFieldIsExpandedSearchState;


    /// <summary>
    ///     Gibt an, ob wir uns im Suchmodus befinden.
    /// </summary>
    public bool IsUsingSearchState { get; private set; }


    /// <summary>
    ///     Gibt an, ob der Ausklappbaum ausgeklappt dargestellt werden soll.
    /// </summary>
    public bool IsExpanded
    {
        // Reads whichever of the two stored states belongs to the current mode, so bindings see
        // only one value at a time.
        get { return IsUsingSearchState ? IsExpandedSearchState : IsExpandedDefaultState; }
        set
        {
            // Writes go to the active mode only, so collapsing during a search leaves the
            // normal-view state untouched.
            if (IsUsingSearchState)
                IsExpandedSearchState = value;
            else
                IsExpandedDefaultState = value;
        }
    }

    /// <summary>
    ///     Nicht verwenden. Dieser Status wird gesetzt, wenn die Liste
    ///     regulär dargestellt wird - ohne Suche.
    /// </summary>
    public bool IsExpandedDefaultState
    {
        get => _backingFieldIsExpandedDefaultState;
        set
        {
            SetBackingField(ref _backingFieldIsExpandedDefaultState, value);
            // Both backing setters raise IsExpanded as well, because views bind to IsExpanded and
            // not to the per-mode properties.
            RaisePropertyChanged(nameof(IsExpanded));
        }
    }

    /// <summary>
    ///     Nicht verwenden. Dieser Status wird gesetzt, wenn die Liste bereits in einem Suchvorgang NUR
    ///     die Suchergebnisse darstellt.
    /// </summary>
    public bool IsExpandedSearchState
    {
        get => _backingFieldIsExpandedSearchState;
        set
        {
            SetBackingField(ref _backingFieldIsExpandedSearchState, value);
            RaisePropertyChanged(nameof(IsExpanded));
        }
    }

    /// <inheritdoc />
    public override Task OnResumeAsync()
    {
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task OnSuspendAsync()
    {
        return Task.CompletedTask;
    }


    /// <summary>
    ///     Wechselt zwischen dem Standardmodus und suchmodus.
    /// </summary>
    public void SwitchState(bool doUseSearchState)
    {
        // The mode must be switched first, so that the assignment below lands in the right backing
        // field and IsExpanded is raised against the new mode.
        IsUsingSearchState = doUseSearchState;

        // Immer expanden im Suchmodus
        if (doUseSearchState)
            IsExpandedSearchState = true;
        else
            IsExpanded = IsExpandedDefaultState;
    }
}
