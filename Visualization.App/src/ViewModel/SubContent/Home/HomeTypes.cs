namespace Visualization.App.ViewModel.SubContent.Home;

/// <summary>
/// The kind of page the home sub-content shows.
/// </summary>
internal enum PageType
{
    Dashboard,
    SchemaPage,
}

/// <summary>
/// Where the home sub-content's page navigation goes.
/// </summary>
internal enum PageNavigationDirection
{
    Next,
    Previous,
    Dashboard,
}

/// <summary>
/// What the home sub-content shows: the dashboard, or a schema page in edit or preview mode.
/// </summary>
internal enum HomeContentViewState
{
    Dashboard,
    Edit,
    Preview,
}
