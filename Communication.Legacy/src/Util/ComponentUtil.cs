/*
 * Turns a legacy controller menu tree into a sorted list of Component objects, and filters
 * components or raw menu trees by permission and boiler configuration. GetComponentsFromTree
 * copies the incoming tree and lifts every recognised component entry up to the root. It then
 * converts each top-level branch into a value-descriptor tree and either wraps it as a component
 * or parks it under one catch-all undefined component. The visibility methods rebuild trees with
 * only the nodes ComponentVisibilityUtil accepts, then prune grouping nodes left without children.
 * Which entries count as components depends on menu level numbers and differs between LTC3200 and
 * SPS4000 controllers.
 */
using System;
using System.Collections.Generic;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.State;
using Common;
using Common.Util;
using Logging;
using Permission = Communication.Common.Api.Requests.Permission;

namespace Communication.Legacy.Util
{
    internal class ComponentUtil
    {
        /// <summary>
        /// Supplies the logger and the status-support flags that are read when status descriptors
        /// are built; the same context is handed to _descriptorUtil.
        /// </summary>
        private readonly Context _context;
        /// <summary>
        /// Used only to create the heating circuit and boiler status descriptors.
        /// </summary>
        private readonly ValueDescriptorUtil _descriptorUtil;

        /// <summary>
        /// A null context throws at once, because the instance methods log through it and read its
        /// status-support flags.
        /// </summary>
        public ComponentUtil(Context context)
        {
            _context = context ?? throw new ArgumentNullException("context");

            _descriptorUtil = new ValueDescriptorUtil(_context);
        }

        /// <summary>
        /// Builds one component per recognised top-level branch plus a final undefined component
        /// holding everything else. The undefined component is added even when no branch was left
        /// over, so the result is never empty. stringParameterTexts is only used to build status
        /// descriptors.
        /// </summary>
        public List<Component> GetComponentsFromTree(
            TreeNode<ValueDescriptorLegacyWrapper> rootNode,
            BoilerControllerType type,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts)
        {
            // The tree is copied first because RestructureTreeAsComponents moves nodes between
            // parents. Working on the copy leaves the caller's tree structure untouched, although
            // the node values themselves are shared.
            rootNode = CopyTree(rootNode);
            RestructureTreeAsComponents(rootNode, type);
            var resultComponents = new List<Component>();
            var unassignedNodeBuffer = new List<TreeNode<IValueDescriptor>>();

            foreach (var entry in rootNode.Children)
            {
                if (entry.Value.MenuEntry.DisplayType.IsObsolete())
                {
                    continue;
                }

                // Convert drops obsolete and descriptor-less nodes recursively. A null result here
                // means the branch root had no descriptor, so the whole branch is discarded rather
                // than parked under the undefined component.
                var topLevelNode = Convert(entry);
                if (topLevelNode == null) continue;
                topLevelNode.TrimExcess();

                // Branches whose menu entry is not a component type for this controller go to the
                // undefined bucket, keeping their converted subtree.
                if (TryGetComponent(entry.Value.MenuEntry, topLevelNode, type, stringParameterTexts, out var component))
                {
                    resultComponents.Add(component);
                }
                else
                {
                    unassignedNodeBuffer.Add(topLevelNode);
                }
            }

            // Catch-all component with id "undefined_component" and counter -1. It is transient
            // and not overridable, readable at any permission but writable only with Supplier
            // permission. Its configuration info comes from
            // ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo.
            var undefinedTreeRoot = new Component("undefined_component", ComponentType.Undefined, -1);
            undefinedTreeRoot.CaptionTextId = new AppResourceTextId("UNDEFINED_COMPONENT");
            undefinedTreeRoot.ValueCategory = ValueCategory.Transient;
            undefinedTreeRoot.IsOverridable = false;
            undefinedTreeRoot.ReadPermission = Permission.None;
            undefinedTreeRoot.WritePermission = Permission.Supplier;
            undefinedTreeRoot.ConfigurationInfo = ValueDescriptorUtil.GetAlwaysVisibleConfigurationInfo();
            foreach (var node in unassignedNodeBuffer)
            {
                undefinedTreeRoot.Values.AddChild(node);
            }

            resultComponents.Add(undefinedTreeRoot);
            // Sorts by ComponentType first and TypeCounter second, so heating circuits 1, 2, 3
            // follow each other in counter order within their type. Where the undefined component
            // lands depends on how ComponentType.Undefined orders against the other types.
            resultComponents.Sort((x, y) =>
            {
                var comparisonResult = x.Type.CompareTo(y.Type);
                if (comparisonResult != 0)
                {
                    return comparisonResult;
                }

                return x.TypeCounter.CompareTo(y.TypeCounter);
            });
            return resultComponents;
        }

        /// <summary>
        /// Returns new Component objects whose Values tree holds only visible nodes. Components
        /// that are hidden themselves, or whose filtered tree has no children after pruning, are
        /// left out. OverviewValues and Status are passed through unfiltered, and null arguments
        /// throw ArgumentNullException.
        /// </summary>
        public static IReadOnlyList<Component> GetVisibleComponents(
            IReadOnlyList<Component> fullComponents,
            VisibilityCheckParams generationParams)
        {
            if (fullComponents == null)
            {
                throw new ArgumentNullException(nameof(fullComponents));
            }

            if (generationParams == null)
            {
                throw new ArgumentNullException(nameof(generationParams));
            }

            var results = new List<Component>();
            foreach (var component in fullComponents)
            {
                if (!ComponentVisibilityUtil.IsComponentValueVisible(component, generationParams))
                {
                    continue;
                }

                // GetVisibleTree always keeps the component's root node and prunes empty transient
                // groups, so an empty Children list means nothing visible remained beneath it.
                var visibleForCurrentLevel = GetVisibleTree(component.Values, generationParams);
                if (visibleForCurrentLevel.Children.Count == 0)
                {
                    continue;
                }

                // The source component is left unchanged. Properties not copied below keep
                // whatever the constructor sets, so a new Component property needs its own line
                // here to survive filtering.
                var newComponent = new Component(component.Id, component.Type, visibleForCurrentLevel, component.OverviewValues, component.Status, component.TypeCounter);
                newComponent.CaptionTextId = component.CaptionTextId;
                newComponent.InfoTextId = component.InfoTextId;
                newComponent.IsOverridable = component.IsOverridable;
                newComponent.ReadPermission = component.ReadPermission;
                newComponent.WritePermission = component.WritePermission;
                newComponent.UnitTextId = component.UnitTextId;
                newComponent.ValueCategory = component.ValueCategory;
                newComponent.ConfigurationInfo = component.ConfigurationInfo;

                results.Add(newComponent);
            }

            return results;
        }

        /// <summary>
        /// Applies the same filtering to the raw wrapper tree. Each visible top-level child with at
        /// least one visible descendant is added under a fresh transient node captioned "root".
        /// That synthetic root is never pruned, so it is returned even with no children.
        /// </summary>
        public static IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> GetVisibleComponents(
            IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> fullTree,
            VisibilityCheckParams generationParams)
        {
            if (fullTree == null)
            {
                throw new ArgumentNullException(nameof(fullTree));
            }

            if (generationParams == null)
            {
                throw new ArgumentNullException(nameof(generationParams));
            }
            
            var filteredTopLevelValueDescriptor = new StringValueDescriptor("root");
            filteredTopLevelValueDescriptor.ValueCategory = ValueCategory.Transient;
            var filteredTopLevel = new TreeNode<ValueDescriptorLegacyWrapper>(new ValueDescriptorLegacyWrapper(filteredTopLevelValueDescriptor, new MenuListEntryReply {Caption = "root"}));
            foreach (var component in fullTree.Children)
            {
                if (!ComponentVisibilityUtil.IsComponentValueVisible(component.Value.ValueDescriptor, generationParams))
                {
                    continue;
                }

                var visibleForCurrentLevel = GetVisibleTree(component, generationParams);
                if (visibleForCurrentLevel.Children.Count == 0)
                {
                    continue;
                }

                filteredTopLevel.AddChild(visibleForCurrentLevel);
            }

            return filteredTopLevel;
        }

        /// <summary>
        /// Dispatches by controller type. Only LTC3200 and SPS4000 are handled; any other value
        /// throws ArgumentException. componentType and counter are meaningful only when true is
        /// returned.
        /// </summary>
        private static bool TryGetComponentType(MenuListEntryReply entry, BoilerControllerType type, out ComponentType componentType, out int? counter)
        {
            switch(type)
            {
                case BoilerControllerType.LTC3200:
                    return TryGetComponentTypeForLtc3200(entry, out componentType, out counter);
                case BoilerControllerType.SPS4000:
                    return TryGetComponentTypeForSps4000(entry, out componentType, out counter);
                default:
                    throw new ArgumentException("Invalid boiler controller type used inside the legacy API!");
            }
        }

        /// <summary>
        /// Recognises LTC3200 components purely from the CurrentLevel/NextLevel pair of the menu
        /// entry. At level 1, NextLevel selects a single-instance type: NextLevel 700 yields a
        /// boiler controller with counter 2, while NextLevel 100 yields one with no counter. Any
        /// other combination leaves ComponentType.None and returns false.
        /// </summary>
        private static bool TryGetComponentTypeForLtc3200(MenuListEntryReply entry, out ComponentType componentType, out int? counter)
        {
            componentType = ComponentType.None;
            counter = null;
            if (entry.CurrentLevel == 1)
            {
                if (entry.NextLevel == 100)
                {
                    componentType = ComponentType.BoilerController;
                }
                else if (entry.NextLevel == 580)
                {
                    componentType = ComponentType.PowerMeter;
                }
                else if (entry.NextLevel == 500)
                {
                    componentType = ComponentType.FlueGasController;
                }
                else if (entry.NextLevel == 590)
                {
                    componentType = ComponentType.SwitchingValve;
                }
                else if (entry.NextLevel == 560)
                {
                    componentType = ComponentType.FlueGasController3200;
                }
                else if (entry.NextLevel == 570)
                {
                    componentType = ComponentType.SwitchingValve3200;
                }
                else if (entry.NextLevel == 600)
                {
                    componentType = ComponentType.FuelSupply;
                }
                else if (entry.NextLevel == 700)
                {
                    componentType = ComponentType.BoilerController;
                    counter = 2;
                }
                else if (entry.NextLevel == 900 || entry.NextLevel == 906 || entry.NextLevel == 1100 || entry.NextLevel == 1106 || entry.NextLevel == 1113)
                {
                    componentType = ComponentType.EnergyBufferController;
                }
                else if (entry.NextLevel == 2604)
                {
                    componentType = ComponentType.FeedTank;
                }
            }
            else if (entry.CurrentLevel == 200 && entry.NextLevel >= 2100 && entry.NextLevel <= 2170)
            {
                componentType = ComponentType.BoilerCircuit;
                // The counter numbers the ten-wide ranges starting at 1. NextLevel 2100 gives
                // 210-210+1 = 1 and 2170 gives 8, while 2115 gives 211-210+1 = 2 through integer
                // division.
                counter = entry.NextLevel / 10 - 210 + 1;
            }
            else if (entry.CurrentLevel == 300 && entry.NextLevel >= 3100 && entry.NextLevel <= 3270)
            {
                componentType = ComponentType.HeatingCircuit;
                // Same scheme: NextLevel 3100 gives 1 and 3270 gives 327-310+1 = 18.
                counter = entry.NextLevel / 10 - 310 + 1;
            }
            else if (entry.CurrentLevel == 400 && entry.NextLevel >= 4100 && entry.NextLevel <= 4130)
            {
                componentType = ComponentType.HotWaterTank;
                // Same scheme: NextLevel 4100 gives 1 and 4130 gives 4.
                counter = entry.NextLevel / 10 - 410 + 1;
            }

            return componentType != ComponentType.None;
        }

        /// <summary>
        /// For SPS4000, every level-1 entry becomes a component of type Undefined with no counter,
        /// so such components never receive a status descriptor. Every other entry is not a
        /// component.
        /// </summary>
        private static bool TryGetComponentTypeForSps4000(MenuListEntryReply entry, out ComponentType componentType, out int? counter)
        {
            if (entry.CurrentLevel == 1)
            {
                componentType = ComponentType.Undefined;
                counter = null;
                return true;
            }

            componentType = ComponentType.None;
            counter = null;
            return false;
        }

        /// <summary>
        /// Moves every nested node that TryGetComponentType recognises so it becomes a direct child
        /// of the root, carrying its subtree along; nodes already under the root stay put. Nodes
        /// are collected during Traverse and moved afterwards, so the tree is not modified while it
        /// is walked. The up-front check rejects unsupported types even when no nested node exists.
        /// </summary>
        private static void RestructureTreeAsComponents(TreeNode<ValueDescriptorLegacyWrapper> fullTree, BoilerControllerType type)
        {
            if(type != BoilerControllerType.LTC3200 && type != BoilerControllerType.SPS4000)
            {
                throw new ArgumentException("Invalid boiler controller type used inside the legacy API!");
            }

            var entriesToReattach = new List<TreeNode<ValueDescriptorLegacyWrapper>>();
            fullTree.Traverse((node, level) =>
            {
                if (node.Parent == fullTree || !TryGetComponentType(node.Value.MenuEntry, type, out _, out _))
                {
                    return true;
                }

                entriesToReattach.Add(node);
                return true;
            });

            foreach (var wrongEntry in entriesToReattach)
            {
                wrongEntry.Parent.RemoveChild(wrongEntry);
                fullTree.AddChild(wrongEntry);
            }
        }

        /// <summary>
        /// Copies the node structure only: each new node references the same value object as its
        /// source node.
        /// </summary>
        private static TreeNode<ValueDescriptorLegacyWrapper> CopyTree(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> node)
        {
            var copy = new TreeNode<ValueDescriptorLegacyWrapper>(node.Value);
            foreach (var child in node.Children)
            {
                copy.AddChild(CopyTree(child));
            }

            return copy;
        }
        

        /// <summary>
        /// Recursively maps the wrapper tree to a tree of value descriptors. It returns null for an
        /// obsolete entry or one without a descriptor (the latter logged as an error), and that
        /// node's whole subtree is dropped with it.
        /// </summary>
        private TreeNode<IValueDescriptor> Convert(IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> tree)
        {
            var entry = tree.Value.MenuEntry;
            var valueDescriptor = tree.Value.ValueDescriptor;
            if (entry.DisplayType.IsObsolete())
            {
                return null;
            }

            if (valueDescriptor == null)
            {
                _context.Logger.Error("Value descriptor was null while generating components.");
                return null;
            }

            var node = new TreeNode<IValueDescriptor>(valueDescriptor);
            foreach (var child in tree.Children)
            {
                if (child.Value.MenuEntry.DisplayType.IsObsolete())
                {
                    continue;
                }

                var childNode = Convert(child);
                if (childNode == null) continue;
                node.AddChild(childNode);
            }

            return node;
        }

        /// <summary>
        /// Returns false with a null component when the menu entry is not a component type for this
        /// controller. Otherwise the component reuses the top-level descriptor's id, captions,
        /// permissions and configuration info. It is always transient and not overridable, with no
        /// overview values and no unit text.
        /// </summary>
        private bool TryGetComponent(MenuListEntryReply menuEntry,
            TreeNode<IValueDescriptor> topLevelNode, BoilerControllerType type,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts,
            out Component component)
        {
            if (!TryGetComponentType(menuEntry, type, out var componentType, out var typeCounter))
            {
                component = null;
                return false;
            }

            var caption = topLevelNode.Value;
            component = new Component(
                caption.Id,
                componentType, 
                topLevelNode, 
                null, 
                GetStatusValueDescriptorForComponent(componentType, typeCounter, stringParameterTexts, caption.CaptionTextId),
                typeCounter);
            component.CaptionTextId = caption.CaptionTextId;
            component.InfoTextId = caption.InfoTextId;
            component.UnitTextId = null;
            component.IsOverridable = false;
            component.ValueCategory = ValueCategory.Transient;
            component.ReadPermission = caption.ReadPermission;
            component.WritePermission = caption.WritePermission;
            component.ConfigurationInfo = caption.ConfigurationInfo;
            return true;
        }

        /// <summary>
        /// Builds the status value shown for a component, or returns null. Only heating circuits
        /// and boiler circuits get one, and only when the matching context flag is set and a
        /// counter exists. A boiler controller from NextLevel 700 (counter 2) still gets null
        /// through the default branch.
        /// </summary>
        private IValueDescriptor GetStatusValueDescriptorForComponent(ComponentType type, int? typeCounter, IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts, ITextId componentCaption)
        {
            if (type == ComponentType.None || !typeCounter.HasValue)
            {
                return null;
            }

            // It's possible that no name string parameter text is available for the given component type
            // The value will be null and no component name will be available then
            IValueDescriptor value;
            // Convert.ToUInt16 throws OverflowException outside 0 to 65535; the counters produced
            // in this class are at most 18.
            var typeId = System.Convert.ToUInt16(typeCounter.Value);
            switch (type)
            {
                case ComponentType.HeatingCircuit when _context.IsHeatingCircuitStatusSupported:
                    value = _descriptorUtil.CreateHeatingCircuitStatusValueDescriptor(
                        typeId, 
                        stringParameterTexts);
                    break;
                case ComponentType.BoilerCircuit when _context.IsHotWaterTankStatusSupported:
                    value = _descriptorUtil.CreateBoilerStatusValueDescriptor(
                        typeId, 
                        stringParameterTexts);
                    break;
                default:
                    value = null;
                    break;
            }

            if (value != null)
            {
                // This cast throws InvalidCastException if a created descriptor does not implement
                // IValueDescriptorWritable.
                var componentStateValueDescriptor = (IValueDescriptorWritable)value;
                var captionTextId = new AppResourceTextId("TXT_LEGACY_COMPONENT_STATE_CAPTION");
                componentStateValueDescriptor.CaptionTextId = captionTextId;
                if (componentCaption != null)
                {
                    // The fully qualified caption joins the component caption, a ":" constant and
                    // the state caption. Without a component caption, only the plain caption is
                    // set.
                    componentStateValueDescriptor.FullQualifiedCaptionTextId = new CompositeTextId(new ITextId[]{
                            componentCaption,
                            new ConstantTextId(":", false, true),
                            captionTextId
                        });
                }
            }

            return value;
        }

        /// <summary>
        /// Restructures the given tree such that only the visible entries according to the selected configuration are retained.
        /// </summary>
        public static TreeNode<IValueDescriptor> GetVisibleTree(
            IReadOnlyTreeNode<IValueDescriptor> subTree,
            VisibilityCheckParams generationParams)
        {
            // The subTree root is copied unconditionally and never checked for visibility; isFirst
            // skips the first callback, which is expected to be that root.
            var tree = new TreeNode<IValueDescriptor>(subTree.Value);
            var isFirst = true;
            var lastLevel = int.MinValue;
            // parentsStack holds the chain of copied ancestors for the current depth. tmpEntry is
            // the last node copied, which becomes the parent if the next node is one level deeper.
            var parentsStack = new Stack<TreeNode<IValueDescriptor>>();
            var tmpEntry = tree;
            subTree.Traverse((nodeValue, levelInt) =>
            {
                if(isFirst)
                {
                    isFirst = false;
                    return true;
                }

                // Example: the first child at level 1 exceeds int.MinValue, so the copied root is
                // pushed and the child is added under it. A grandchild at level 2 pushes that
                // child. Returning to level 1 pops one entry, leaving the root on top again.
                if (levelInt > lastLevel)
                {
                    if(tmpEntry != null)
                    {
                        parentsStack.Push(tmpEntry); 
                    }

                    lastLevel = levelInt;
                }
                else if (levelInt < lastLevel)
                {
                    for (var i = 0; i < (lastLevel - levelInt); i++)
                    {
                        parentsStack.Pop();
                    }

                    // After popping, tmpEntry would still point at a deeper node; clearing it
                    // means only a node copied at the current level can be pushed as the next
                    // parent.
                    tmpEntry = null;
                    lastLevel = levelInt;
                }

                var visible = ComponentVisibilityUtil.IsComponentValueVisible(nodeValue, generationParams);
                if (visible)
                {
                    tmpEntry = new TreeNode<IValueDescriptor>(nodeValue);
                    parentsStack.Peek().AddChild(tmpEntry);
                }

                // The parent bookkeeping relies on Traverse not visiting the children of a node
                // for which false is returned. tmpEntry is not updated for a hidden node, so a
                // deeper level would push its previous visible sibling instead.
                return visible;
            });

            // Pruning runs after the rebuild because a group's emptiness is only known once all
            // its descendants have been filtered.
            PruneGroupingEntryLeaves(tree);
            return tree;
        }

        /// <summary>
        /// Performs the same rebuild as the IValueDescriptor overload, but copies wrapper values
        /// and checks visibility on each wrapper's ValueDescriptor.
        /// </summary>
        private static TreeNode<ValueDescriptorLegacyWrapper> GetVisibleTree(
            IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> subTree,
            VisibilityCheckParams generationParams)
        {
            var tree = new TreeNode<ValueDescriptorLegacyWrapper>(subTree.Value);
            var isFirst = true;
            var lastLevel = int.MinValue;
            var parentsStack = new Stack<TreeNode<ValueDescriptorLegacyWrapper>>();
            var tmpEntry = tree;
            subTree.Traverse((nodeValue, levelInt) =>
            {
                if (isFirst)
                {
                    isFirst = false;
                    return true;
                }

                if (levelInt > lastLevel)
                {
                    if (tmpEntry != null)
                    {
                        parentsStack.Push(tmpEntry);
                    }

                    lastLevel = levelInt;
                }
                else if (levelInt < lastLevel)
                {
                    for (var i = 0; i < (lastLevel - levelInt); i++)
                    {
                        parentsStack.Pop();
                    }

                    tmpEntry = null;
                    lastLevel = levelInt;
                }

                // A null ValueDescriptor makes IsComponentValueVisible log an error and return
                // false, so such a node is hidden.
                var visible = ComponentVisibilityUtil.IsComponentValueVisible(nodeValue.ValueDescriptor, generationParams);
                if (visible)
                {
                    tmpEntry = new TreeNode<ValueDescriptorLegacyWrapper>(nodeValue);
                    parentsStack.Peek().AddChild(tmpEntry);
                }

                return visible;
            });

            PruneGroupingEntryLeaves(tree);
            return tree;
        }

        /// <summary>
        /// Removes, bottom-up, transient nodes that have no children, treating them as empty
        /// grouping entries. Children are pruned before the check, so a group holding only empty
        /// groups is removed too. Iterating backwards keeps the indices of unvisited children
        /// stable, and the root passed in is never removed.
        /// </summary>
        private static void PruneGroupingEntryLeaves(TreeNode<IValueDescriptor> root)
        {
            for (var i = root.Children.Count - 1; i >= 0; i--)
            {
                var child = root.Children[i];
                PruneGroupingEntryLeaves(child);
                if (child.Value.ValueCategory == ValueCategory.Transient && child.Children.Count == 0)
                {
                    root.RemoveChild(child);
                }
            }
        }
        
        /// <summary>
        /// Wrapper-tree twin of the method above; it reads ValueCategory from each wrapper's
        /// ValueDescriptor.
        /// </summary>
        private static void PruneGroupingEntryLeaves(TreeNode<ValueDescriptorLegacyWrapper> root)
        {
            for (var i = root.Children.Count - 1; i >= 0; i--)
            {
                var child = root.Children[i];
                PruneGroupingEntryLeaves(child);
                if (child.Value.ValueDescriptor.ValueCategory == ValueCategory.Transient && child.Children.Count == 0)
                {
                    root.RemoveChild(child);
                }
            }
        }
    }
}
