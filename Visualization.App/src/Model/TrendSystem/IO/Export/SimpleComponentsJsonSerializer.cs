/*
 * Converts a component's caption, type, type index and tree of menus and value descriptors into a
 * reduced JSON shape of nested menus, and rebuilds a component from such JSON by looking up value
 * ids in a supplied dictionary. Serialize walks the component's submenus recursively, turning menu
 * descriptors into nested menus and all other descriptors into id references, optionally filtered
 * by an id set. Deserialize reverses this, creating fresh menu descriptors through
 * MenuDescriptorFactory or a default helper. IgnoreEmptyMenus is read in both directions to drop
 * menus that hold no values. Captions are stored as resolved strings from the language manager
 * with the constructor's cache key, not as text ids.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using GalaSoft.MvvmLight.Ioc;
using Visualization.App.Model.Common.Localization;
using Visualization.App.Utils;

namespace Visualization.App.Model.TrendSystem.IO.Export;

/// <summary>
/// Converts a next gen Component into JSON or deserializes the JSON data into a component.
/// The conversion undergoes simplifications that do not align with the component
/// system's specification and cannot be reversed. This class was only specifically designed
/// for trend application requirements. Do not use it for other file contents.
/// </summary>
internal class SimpleComponentsJsonSerializer {

    /// <summary>
    /// Creates an <see cref="IValueDescriptor" /> for a simple menu
    /// </summary>
    /// <param name="caption"></param>
    /// <returns></returns>
    public delegate IValueDescriptor CreateMenuValueDescriptor(ITextId caption);
    
    #region Types and records

    /// <summary>
    /// Root object of the JSON; Deserialize always reads the whole document as this type, while
    /// nested levels are plain menus.
    /// </summary>
    private class SimpleComponent : SimpleMenu {
        
        /// <summary>
        /// Holds the enum name written by MapTypeString; on reading, a name that does not parse
        /// becomes the int.MaxValue sentinel.
        /// </summary>
        [JsonPropertyName("Type")]
        public string  ComponentType      { get; set; }
        
        /// <summary>
        /// A value of -1, which is the default, causes the serializer to ignore
        /// this property and not write it out.
        /// </summary>
        [JsonPropertyName("TypeIndex")]
        public int ComponentTypeIndex { get; set; } = -1;
    }

    private class SimpleMenu {
        
        [JsonPropertyName("Caption")]
        public string     Caption         { get; set; }
        
        /// <summary>
        /// Can be null
        /// Can be empty to cause the serializer to ignore it and not write it out.
        /// </summary>
        [JsonPropertyName("ValueRef")]
        public List<string> ValueReferences { get; set; }
        
        /// <summary>
        /// Stays null until a submenu is added, so the null-ignoring serializer option omits it for
        /// menus without submenus.
        /// </summary>
        [JsonPropertyName("Menus")]
        public List<SimpleMenu> Menus         { get; set; }

        public override string ToString() {
            return Caption;
        }
    }
    #endregion
    
    /// <summary>
    /// Checked in both conversion directions, and in Deserialize it makes the result null when no
    /// value survives.
    /// </summary>
    public bool IgnoreEmptyMenus { get; set; }

    public bool WriteIndented { get; set; }
    
    /// <summary>
    /// Used only by CreateMenuNode; when null, ValueDescriptorUtils.CreateSimpleMenu builds the
    /// menu descriptors.
    /// </summary>
    public CreateMenuValueDescriptor MenuDescriptorFactory { get; set; }
    
    /// <summary>
    /// Passed to the language manager when resolving captions and to ValueAndDescriptor when
    /// formatting a cached caption value.
    /// </summary>
    private readonly CacheKey _cacheKey;

    /// <summary>
    /// Resolved from the default SimpleIoc container while the instance is constructed, so
    /// ILanguageManager must already be registered at that point.
    /// </summary>
    private readonly ILanguageManager   _languageManager    = SimpleIoc.Default.GetInstance<ILanguageManager>();

    public SimpleComponentsJsonSerializer(CacheKey cacheKey) {
        _cacheKey = cacheKey;
    }

    /// <param name="filterValueIds">
    /// If set, the serialized json will only contain values whose ids are in the
    /// specified set. It does not filter out menus. Hence its possible some empty
    /// menus remain.</param>
    /// <param name="valueDataService"></param>
    public string Serialize(Component component, HashSet<string> filterValueIds = null, IValueDataService valueDataService = null) {
        var simpleComponent = ConvertComponent(component, filterValueIds, valueDataService);
        // Options are built fresh per call from a copy of the defaults; WhenWritingNull drops
        // unset Menus and ValueRef lists, and the modifier hides an unset TypeIndex.
        var options         = new JsonSerializerOptions(JsonSerializerOptions.Default) {
                                      WriteIndented          = WriteIndented,
                                      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                                      // allows the "+" in the deprecated "m+" bandpass filter values
                                      Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                                      TypeInfoResolver = new DefaultJsonTypeInfoResolver {
                                          Modifiers = { SkipNegativeComponentTypeIndex }
                                      }
                                  };
        return JsonSerializer.Serialize(simpleComponent, options);
    }

    /// <summary>
    /// Runs once per type's metadata; Name here is the JSON name from JsonPropertyName, so it
    /// matches "TypeIndex". With a TypeCounter of -1 the property keeps -1 and is not written; with
    /// 3 the output contains "TypeIndex":3.
    /// </summary>
    private static void SkipNegativeComponentTypeIndex(System.Text.Json.Serialization.Metadata.JsonTypeInfo ti) {
        if (!ti.Type.IsAssignableTo(typeof(SimpleComponent))) {
            return;
        }
        var property = ti.Properties.FirstOrDefault(p => p.Name == "TypeIndex");
        if (property is not null) {
            property.ShouldSerialize = (obj, _) => obj is not SimpleComponent component || component.ComponentTypeIndex >= 0;
        }
    }

    private SimpleComponent ConvertComponent(Component component, HashSet<string> filterValueIds, IValueDataService dataService) {
        string caption = ResolveComponentCaption(component, dataService);
        var    model   = new SimpleComponent {
                         Caption      = caption,
                         ComponentType = MapTypeString(component.Type)
                     };

        // A negative counter leaves the -1 default, which the serializer then skips.
        if (component.TypeCounter >= 0) {
            model.ComponentTypeIndex = component.TypeCounter;
        }
        
        ConvertValuesAndMenusRecursive(component.SubMenus, model, filterValueIds);
        return model;
    }

    /// <summary>
    /// Prefers the current cached value of the caption value descriptor, formatted in the UI
    /// culture. Falls back to the caption text id when there is no descriptor id, no data service,
    /// no cached value, or the formatted text is blank. The cast throws InvalidCastException if the
    /// component is not an AbstractValueDescriptor&lt;string&gt;.
    /// </summary>
    private string ResolveComponentCaption(Component component, IValueDataService dataService) {
        var captionValueId = component.CaptionValueDescriptor?.Id;
        if (captionValueId == null || dataService == null) {
            return ResolveTextId(((AbstractValueDescriptor<string>)component).CaptionTextId);
        }
        if (dataService.TryGetCachedValue(captionValueId, out var cached)) {
            var valueAndDescriptor = new ValueAndDescriptor(component.CaptionValueDescriptor, _cacheKey, cached);
            var formattedValue     = ValueConversionUtil.ToString(valueAndDescriptor, ViewLocalizationManager.Instance.UiCulture);
            
            if (!string.IsNullOrWhiteSpace(formattedValue)) {
                return formattedValue;
            }
        }

        return ResolveTextId(((AbstractValueDescriptor<string>)component).CaptionTextId);
    }

    private void ConvertValuesAndMenusRecursive(IReadOnlyList<TreeNode<IValueDescriptor>> valuesAndMenus, SimpleMenu root, HashSet<string> filterValueIds = null) {
        if (valuesAndMenus == null || root == null) {
            return;
        }

        // Children are visited in list order, so menus and value references keep their relative
        // order within each list.
        for (var i = 0; i < valuesAndMenus.Count; i++) {
            var     descriptorNode = valuesAndMenus[i];
            var     descriptor     = descriptorNode.Value;
            
            if (descriptor.ValueCategory == ValueCategory.Menu) {
                var subMenu =  new SimpleMenu {
                                   Caption = ResolveTextId(descriptor.CaptionTextId)
                               };
                
                // Recursion runs before the emptiness check so the submenu's own content is known.
                // The id filter applies only to values, so a menu whose values are all filtered
                // out still appears when IgnoreEmptyMenus is false.
                ConvertValuesAndMenusRecursive(descriptorNode.Children, subMenu, filterValueIds);
                if (IgnoreEmptyMenus && IsEmptyMenu(subMenu)) {
                    continue;
                }
                
                root.Menus ??= new List<SimpleMenu>();
                root.Menus.Add(subMenu);
            }
            else if(filterValueIds == null || filterValueIds.Contains(descriptor.Id)) {
                // Created lazily so menus without values write no ValueRef entry.
                root.ValueReferences ??= new List<string>();
                root.ValueReferences.Add(descriptor.Id);
            }
        }
    }

    private static bool IsEmptyMenu(SimpleMenu menu) {
        if (menu == null) {
            return true;
        }
        
        // The property pattern treats a null list and an empty list alike.
        if (menu.ValueReferences is { Count: > 0 }) {
            return false;
        }

        // A menu counts as empty only if every submenu, at any depth, also has no value
        // references; All returns true for an empty submenu list.
        return menu.Menus == null || menu.Menus.All(IsEmptyMenu);
    }

    private string ResolveTextId(ITextId textId) {
        // A null text id yields an empty caption instead of calling the language manager.
        return textId == null ? string.Empty : _languageManager.GetString(textId, _cacheKey);
    }
    
    private static string MapTypeString(ComponentType type) {
        return type.ToString();
    }

    private static ComponentType MapTypeStringToEnum(string componentType) {
        // Parsing ignores case and also accepts numeric strings; any other text maps to this
        // sentinel rather than throwing.
        const  ComponentType UNKNOWN = (ComponentType)int.MaxValue;
        return Enum.TryParse(typeof(ComponentType), componentType, true, out var value)
            ? (ComponentType)value
            : UNKNOWN;
    }

    public Component Deserialize(string json, IReadOnlyDictionary<string, IValueDescriptor> values) {
        if (json == null) {
            throw new ArgumentNullException(nameof(json));
        }

        if (values == null) {
            throw new ArgumentNullException(nameof(values));
        }
        
        var     simpleComponent = JsonSerializer.Deserialize<SimpleComponent>(json);
        // A placeholder root with a null value collects the top-level children, which are later
        // moved onto the new component's value tree.
        var     valuesNode      = new TreeNode<IValueDescriptor>((IValueDescriptor)null);
        
        ReconstructMenuRecursive(simpleComponent, valuesNode, values);

        if (IgnoreEmptyMenus && valuesNode.Children.Count == 0) {
            return null;
        }

        var componentType      = MapTypeStringToEnum(simpleComponent.ComponentType);
        // When the JSON has no TypeIndex, the -1 default becomes the event log identifier.
        var eventLogIdentifier = simpleComponent.ComponentTypeIndex;
        var captionTextId      = new ConstantTextId(simpleComponent.Caption ?? string.Empty, false, false);
        // A new GUID is generated on every call, so deserializing the same JSON twice gives
        // components with different ids.
        var component          = new Component(Guid.NewGuid().ToString(), componentType, eventLogIdentifier, captionTextId);
        ValueDescriptorUtils.SetComponentProperties(component, captionTextId, Permission.ReadWrite);

        foreach (var child in valuesNode.Children) {
            component.Values.AddChild(child);
        }
        
        return component;
    }

    private void ReconstructMenuRecursive(SimpleMenu menu, TreeNode<IValueDescriptor> parent, IReadOnlyDictionary<string, IValueDescriptor> values) {
        if (menu == null || parent == null) {
            return;
        }

        if (menu.ValueReferences is { Count: > 0 }) {
            // Ids missing from the dictionary are skipped without error. Values are added before
            // submenus, so the original interleaving of values and menus is not restored.
            foreach (var valueReference in menu.ValueReferences) {
                if (values.TryGetValue(valueReference, out var descriptor)) {
                    parent.AddChild(descriptor);
                }
            }
        }

        if (menu.Menus is { Count: > 0 }) {
            foreach (var subMenu in menu.Menus) {
                var subMenuNode = CreateMenuNode(subMenu);
                ReconstructMenuRecursive(subMenu, subMenuNode, values);
                // Checked after recursion, so a submenu whose references all failed to resolve is
                // dropped when IgnoreEmptyMenus is set.
                if (IgnoreEmptyMenus && subMenuNode.Children.Count == 0) {
                    continue;
                }
                
                parent.AddChild(subMenuNode);
            }
        }
    }

    private TreeNode<IValueDescriptor> CreateMenuNode(SimpleMenu menu) {
        var captionTextId = new ConstantTextId(menu.Caption, false, false);
        // The caption becomes a constant text id built from the stored string, so the rebuilt menu
        // shows the text exactly as it was resolved at export.
        var descriptor    = MenuDescriptorFactory == null ? ValueDescriptorUtils.CreateSimpleMenu(captionTextId) : MenuDescriptorFactory.Invoke(captionTextId);
        return new TreeNode<IValueDescriptor>(descriptor);
    }
}
