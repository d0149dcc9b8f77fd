/*
 * Builds the component tree shown in the OPC static-nodes editor, where each value can be picked
 * for mapping to an OPC UA node. FetchComponentsAsync asks the connection for its regular and
 * hardware components. It keeps only values that are visible at Developer permission and that are
 * either menus or compatible with StaticNodesConfiguration. It then puts status values at the
 * front and removes menus and components left empty. CreateValueViewModelForUseCase wraps each
 * remaining value in an OpcSettingsSelectionItemViewModel; both overrides reject any use case
 * other than OpcStaticNodesEditor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using Communication.Connection;
using Plugin.OPC.Server.Configuration;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Factory;

namespace Visualization.App.ViewModel.SubContent.Configuration.OpcServer;

/// <summary>
///     Factory for a collection of <see cref="OpcSettingsSelectionItemViewModel" /> object that represent all boiler
///     parameters. This is used to
///     show the mapping for the parameters to OPC UA nodes.
/// </summary>
internal class OpcSettingsComponentViewModelFactory : AbstractComponentsViewModelFactory
{
    /// <summary>
    /// Serves three purposes: fetching the components, deciding whether a value is visible, and
    /// supplying the boiler and plant status values.
    /// </summary>
    private readonly IBoilerConnection _connection;

    /// <summary>
    /// The base class receives the connection ID as the source ID, along with the connection's
    /// cache key; the same connection is kept for later fetches.
    /// </summary>
    public OpcSettingsComponentViewModelFactory(IBoilerConnection connection, log4net.ILog? log = null)
        : base(connection.ConnectionInfo.ConnectionId, connection.CacheKey, log)
    {
        _connection = connection;
    }

    /// <inheritdoc />
    protected override async Task<IReadOnlyCollection<Component>?> FetchComponentsAsync(string sourceId,
        ComponentsUseCase useCase)
    {
        // This factory handles only one use case, so any other use case fails early instead of
        // producing a tree that does not fit the use case.
        if (useCase != ComponentsUseCase.OpcStaticNodesEditor)
        {
            throw new InvalidOperationException(
                $"This factory can only be used for {ComponentsUseCase.OpcStaticNodesEditor}! Parameter was '{useCase}'.");
        }

        // ConfigureAwait(false) means the rest of this method may run off the calling thread.
        var response = await _connection.GetComponentsAsync(new GetComponentsRequest())
            .ConfigureAwait(false);

        // A failed request gives null instead of an exception or a partial list.
        if (!response.WasSuccessful)
        {
            return null;
        }

        // Regular and hardware components are merged into one list. The predicate keeps a value
        // only if it passes both the Developer-permission visibility check and the compatibility
        // check. Menus pass the compatibility check so that nested values stay reachable.
        var components = response.Components.Concat(response.HardwareComponents)
            .Select(component =>
                component.CloneWithPredicate(x => _connection.IsValueVisible(x, Permission.Developer) &&
                                                  IsCompatibleValueOrMenu(x))).ToList();

        // Runs before pruning, so the pruning step sees the status values that were inserted.
        TryAddSystemAndComponentStatusValues(components);

        PruneEmptyComponentMenus(components);

        return components;
    }

    /// <summary>
    /// Null never matches. Menus always match, because they only group children. Any other value
    /// must be accepted by StaticNodesConfiguration.IsCompatible.
    /// </summary>
    private static bool IsCompatibleValueOrMenu(IValueDescriptor? valueDescriptor)
    {
        if (valueDescriptor == null)
        {
            return false;
        }

        return valueDescriptor.ValueCategory == ValueCategory.Menu ||
               StaticNodesConfiguration.IsCompatible(valueDescriptor);
    }

    /// <summary>
    /// Each component's own Status value is inserted at index 0 if it is compatible. The
    /// connection-wide status values go only to the first System component. If there is no System
    /// component, they go to the first component in the list.
    /// </summary>
    private void TryAddSystemAndComponentStatusValues(List<Component> components)
    {
        var alreadyAdded = false;

        foreach (var component in components)
        {
            if (component.Status is not null && IsCompatibleValueOrMenu(component.Status))
            {
                int index = 0;
                // The index starts at 0, so the status is inserted at the front of the component's
                // values.
                component.Values.InsertChild(ref index, component.Status);
            }

            // The flag makes sure only the first System component receives the connection status
            // values, even when there are several.
            if (!alreadyAdded && component.Type == ComponentType.System)
            {
                alreadyAdded = true;
                TryAddSystemStatusValuesToComponent(component);
            }
        }

        // An empty list gets no connection status values, because there is no component to hold
        // them.
        if (!alreadyAdded && components.Count != 0)
        {
            Log.Warn(
                "[OpcSettingsComponentViewModelFactory.FetchComponentsAsync] Trying to add connection status values to any component since no 'system' component was found.");
            TryAddSystemStatusValuesToComponent(components[0]);
        }
    }

    /// <summary>
    /// The boiler status and the plant status are handled independently. Each is inserted at index
    /// 0, and only if it is non-null and compatible.
    /// </summary>
    private void TryAddSystemStatusValuesToComponent(Component component)
    {
        {
            var statusValue = _connection.StatusInfo.BoilerStatusValue;
            if (statusValue != null && IsCompatibleValueOrMenu(statusValue))
            {
                int index = 0;
                component.Values.InsertChild(ref index, statusValue);
            }
        }

        {
            var statusValue = _connection.StatusInfo.BoilerPlantStatusValue;
            if (statusValue != null && IsCompatibleValueOrMenu(statusValue))
            {
                int index = 0;
                component.Values.InsertChild(ref index, statusValue);
            }
        }
    }

    /// <summary>
    /// The loop runs backwards so that RemoveAt(i) only shifts entries that were already visited.
    /// For example, with 3 components, removing index 2 leaves indices 0 and 1 unchanged.
    /// </summary>
    private static void PruneEmptyComponentMenus(List<Component> components)
    {
        for (int i = components.Count - 1; i >= 0; i--)
        {
            var component = components[i];
            // Removes menu entries that have no children left after the visibility and
            // compatibility filter.
            component.Values.RemoveIf(x =>
                x.Value.ValueCategory == ValueCategory.Menu && x.Children.Count == 0);

            // A null SubMenus makes the comparison false, so that component is kept.
            if (component.SubMenus?.Count == 0)
            {
                // By now, if a component got no more value descriptors, we can drop them completely as they won't
                // be entered in the XML list anyway.
                components.RemoveAt(i);
            }
        }

        // Shrinks the list's capacity to the number of components that remain.
        components.TrimExcess();
    }

    /// <inheritdoc />
    protected override IComponentValueViewModel CreateValueViewModelForUseCase(IValueDescriptor descriptor,
        CacheKey cacheKey, ComponentsUseCase useCase)
    {
        // Same use-case guard as in FetchComponentsAsync.
        if (useCase != ComponentsUseCase.OpcStaticNodesEditor)
        {
            throw new InvalidOperationException(
                $"This factory can only be used for {ComponentsUseCase.OpcStaticNodesEditor}! Parameter was '{useCase}'.");
        }

        // SourceId comes from the base class and is the connection ID passed in the constructor.
        return new OpcSettingsSelectionItemViewModel(descriptor, cacheKey, SourceId);
    }
}
