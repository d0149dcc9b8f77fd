using Communication.Common.Api.Requests.Components;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.REST.Utils;

namespace Communication.REST.ModelApi.Protocol.Shared.Dto;

/// <summary>
/// Stores the current structure and initial values of the UI.
/// </summary>
public class UiStructure
{
    /// <summary>
    /// The hash of the current installed configuration, as defined in the last loaded template.
    /// Template instance files (*.mtp) will be matched against this value, to ensure, that the correct
    /// configuration file is used.
    /// </summary>
    public string ConfigurationHash { get; }

    /// <summary>
    /// Contains the set components, like tubes or valves.
    /// </summary>
    public IReadOnlyList<Component> Components { get; }

    /// <summary>
    /// Contains the set components, like tubes or valves.
    /// </summary>
    public IReadOnlyList<Component> HardwareComponents { get; }

    /// <summary>
    /// Contains the occurred values which are part of already defined components.
    /// </summary>
    public IReadOnlyList<IValue> InitialValues { get; }

    /// <summary>
    /// The id of the selected machine type of the current connection session.
    /// </summary>
    public string FacilityId { get; }

    /// <summary>
    /// The timestamp of this snapshot.
    /// </summary>
    public DateTime Timestamp { get; }

    /// <summary>
    /// Only configurationHash is checked for null; the component lists may be null, which
    /// GetAllComponents allows for.
    /// </summary>
    public UiStructure(
        string facilityId,
        IReadOnlyList<Component> components,
        IReadOnlyList<Component> hardwareComponents,
        string configurationHash,
        IReadOnlyList<IValue> initialValues,
        DateTime timestamp)
    {
        FacilityId = facilityId;
        Components = components;
        HardwareComponents = hardwareComponents;
        ConfigurationHash = configurationHash ?? throw new ArgumentNullException(nameof(configurationHash));
        InitialValues = initialValues;
        Timestamp = timestamp;
    }

    /// <summary>
    /// Creates a <see cref="IValueDataService"/>, which replicates the state of this value set.
    /// </summary>
    /// <param name="sourceId">the assigned source id of the created service instance.</param>
    /// <returns>the created instance of <see cref="UiStructureDataServiceHelper"/> for which the state of this value set is simulated.</returns>
    public IValueDataService CreateDataService(string sourceId)
    {
        // The helper is built from this snapshot; its initial values are loaded before it is
        // returned, so the service already holds them when handed out.
        var service = new UiStructureDataServiceHelper(sourceId, this);
        service.InitUiStructureValues();
        return service;
    }

    /// <summary>
    /// Retrieves all components enumerable for this instance, both of <see cref="Components"/> and <see cref="HardwareComponents"/>.
    /// </summary>
    /// <returns>An enumerable of all <see cref="Component"/> instances.</returns>
    public IEnumerable<Component> GetAllComponents()
    {
        // Regular components are yielded before hardware components; the iterator is lazy, so it
        // reads the lists when enumerated, not when called.
        if (Components != null)
        {
            foreach (Component component in Components)
            {
                yield return component;
            }
        }
            
        if (HardwareComponents != null)
        {
            foreach (Component component in HardwareComponents)
            {
                yield return component;
            }
        }
    }
}
