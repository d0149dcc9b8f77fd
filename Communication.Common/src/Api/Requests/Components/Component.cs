/*
 * A controller component, modelled as a value descriptor that owns a tree of menu values. The root
 * of the tree holds the component itself, and the root's children are the submenus. An optional
 * status value and a list of overview values sit outside the tree. The constructors either start
 * an empty tree, attach the children of a given tree under a new root, or rebuild the tree from
 * submenus for JSON. The clone methods filter or convert the submenus, build a new Component with
 * the JSON constructor, and then copy the descriptor properties that no constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Common.Util;

namespace Communication.Common.Api.Requests.Components
{
    [Serializable]
    public class Component : StringValueDescriptor
    {
        /// <summary>
        /// Every constructor creates this root, so it is never null, and SubMenus is used below
        /// without a null check.
        /// </summary>
        [JsonIgnore] public TreeNode<IValueDescriptor> Values { get; }

        /// <summary>
        /// Always serialized, even though Values is not; the JSON constructor rebuilds Values from
        /// it.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public IReadOnlyList<TreeNode<IValueDescriptor>> SubMenus => Values?.Children;

        public List<IValueDescriptor> OverviewValues { get; }

        public ComponentType Type { get; }

        /// <summary>
        /// Stays -1 unless a counter is given. The constructor with a nullable counter keeps -1
        /// when passed null, and the constructor taking a tree and a caption value descriptor never
        /// sets it.
        /// </summary>
        public Int32 TypeCounter { get; } = -1;

        public IValueDescriptor Status { get; }

        public IValueDescriptor CaptionValueDescriptor { get; }

        public Component(String id, ComponentType type, Int32 typeCounter = -1, ITextId caption = null) :
            base(id)
        {
            Type = type;
            Values = new TreeNode<IValueDescriptor>(this);
            CaptionTextId = caption;
            TypeCounter = typeCounter;
        }

        public Component(String id,
            ComponentType type,
            TreeNode<IValueDescriptor> values,
            List<IValueDescriptor> overviewValues,
            IValueDescriptor statusValue,
            Int32? typeCounter = null) : base(id)
        {
            Values = new TreeNode<IValueDescriptor>(this);
            // Only the children of the given tree are attached under this component's root; the
            // given root's own value is dropped.
            AttachChildren(values);
            OverviewValues = overviewValues;
            Type = type;
            Status = statusValue;
            if (typeCounter != null) TypeCounter = typeCounter.Value;
        }

        public Component(String id,
            ComponentType type,
            TreeNode<IValueDescriptor> values,
            List<IValueDescriptor> overviewValues,
            IValueDescriptor statusValue,
            IValueDescriptor captionValueDescriptorValue) : base(id)
        {
            Values = new TreeNode<IValueDescriptor>(this);
            AttachChildren(values);
            OverviewValues = overviewValues;
            Type = type;
            Status = statusValue;
            CaptionValueDescriptor = captionValueDescriptorValue;
        }

        public Component(
            String id,
            ComponentType type,
            Int32 typeCounter,
            IValueDescriptor statusValueDescriptor,
            IValueDescriptor captionValueDescriptorValue) :
            base(id)
        {
            Values = new TreeNode<IValueDescriptor>(this);
            Type = type;
            TypeCounter = typeCounter;
            Status = statusValueDescriptor;
            CaptionValueDescriptor = captionValueDescriptorValue;
        }

        /// <summary>
        /// Used for JSON and by both clone methods. The subMenus become the children of a new root
        /// that holds this instance.
        /// </summary>
        [JsonConstructor]
        public Component(String id,
            ComponentType type,
            Int32 typeCounter,
            IValueDescriptor captionValueDescriptor,
            IReadOnlyList<TreeNode<IValueDescriptor>> subMenus,
            List<IValueDescriptor> overviewValues,
            IValueDescriptor status) : base(id)
        {
            Type = type;
            TypeCounter = typeCounter;
            CaptionValueDescriptor = captionValueDescriptor;
            OverviewValues = overviewValues;
            Status = status;
            Values = new TreeNode<IValueDescriptor>(this, subMenus);
        }

        /// <summary>
        /// Yields Status, then the overview values (none when the list is null), then every node of
        /// every submenu tree through Flatten. The root, which holds the component itself, is left
        /// out. SkipNull and Distinct then run over the whole sequence, so a descriptor that is
        /// both Status and an overview value comes out once.
        /// </summary>
        public IEnumerable<IValueDescriptor> GetAllValueDescriptors()
        {
            var statusValue = Status.Yield();
            var overviewValues = OverviewValues;
            return statusValue
                .Concat(overviewValues ?? Enumerable.Empty<IValueDescriptor>())
                .Concat(SubMenus.SelectMany(x => x.Flatten()))
                .SkipNull()
                .Distinct();
        }


        /// <summary>
        /// Filters each submenu tree with the predicate; a null predicate keeps everything.
        /// OverviewValues and Status are not filtered, and the clone shares the same OverviewValues
        /// list instance.
        /// </summary>
        public Component CloneWithPredicate(Func<IValueDescriptor, Boolean> predicate)
        {
            var clonedSubMenus = new List<TreeNode<IValueDescriptor>>();

            foreach (var subMenu in SubMenus)
            {
                var clonedSubMenu = CloneWithPredicate(subMenu, predicate);
                if (clonedSubMenu != null)
                {
                    clonedSubMenus.Add(clonedSubMenu);
                }
            }

            // The JSON constructor takes no caption text ids, so the initializer sets them;
            // ApplyReadOnlyProperties then copies the remaining descriptor properties.
            var component = new Component(
                Id,
                Type,
                TypeCounter,
                CaptionValueDescriptor,
                clonedSubMenus,
                OverviewValues,
                Status)
            {
                CaptionTextId = CaptionTextId,
                FullQualifiedCaptionTextId = FullQualifiedCaptionTextId
            };
            ApplyReadOnlyProperties(component);

            return component;
        }

        /// <summary>
        /// Works like CloneWithPredicate, but the predicate also returns the descriptor to put in
        /// place of the original, for tree nodes, overview values and the status alike.
        /// </summary>
        public Component CloneWithPredicateAndConvert(Func<IValueDescriptor, ConvertPredicateResult> predicate)
        {
            var clonedSubMenus = new List<TreeNode<IValueDescriptor>>();

            foreach (var subMenu in SubMenus)
            {
                var clonedSubMenu = CloneWithPredicateAndConvert(subMenu, predicate);
                if (clonedSubMenu != null)
                {
                    clonedSubMenus.Add(clonedSubMenu);
                }
            }

            // Builds a new list that leaves out rejected values; a null OverviewValues stays null.
            var overviewValues = OverviewValues?.Select(x => predicate(x)).Where(x => x.Accept).Select(x => x.Converted).SkipNull().ToList();

            IValueDescriptor status = null;
            if (Status != null)
            {
                // A rejected status becomes null in the clone instead of being kept.
                var overwrittenStatusValue = predicate(Status);
                status = overwrittenStatusValue.Accept ? overwrittenStatusValue.Converted : null;
            }

            var component = new Component(
                Id,
                Type,
                TypeCounter,
                CaptionValueDescriptor,
                clonedSubMenus,
                overviewValues,
                status)
            {
                CaptionTextId = CaptionTextId,
                FullQualifiedCaptionTextId = FullQualifiedCaptionTextId
            };
            ApplyReadOnlyProperties(component);

            return component;
        }

        /// <summary>
        /// Attaches the children of root, not root itself, under Values. A null root, or a root
        /// whose Children is null, adds nothing.
        /// </summary>
        private void AttachChildren(IReadOnlyTreeNode<IValueDescriptor> root)
        {
            if (root?.Children == null)
            {
                return;
            }

            foreach (var subMenu in root.Children)
            {
                Values.AddChild(subMenu);
            }
        }

        private static TreeNode<IValueDescriptor> CloneWithPredicate(IReadOnlyTreeNode<IValueDescriptor> root,
            Func<IValueDescriptor, Boolean> predicate)
        {
            if (root == null)
            {
                return null;
            }

            // The children of a rejected node are never visited, so they are dropped even if they
            // would pass. For example, a submenu that fails the predicate removes every value
            // under it.
            if (predicate != null && !predicate(root.Value))
            {
                return null;
            }

            // The cloned node holds the same descriptor instance as the original; only the tree
            // structure is new.
            var clone = new TreeNode<IValueDescriptor>(root.Value);

            foreach (var child in root.Children)
            {
                var clonedChild = CloneWithPredicate(child, predicate);

                if (clonedChild != null)
                {
                    clone.AddChild(clonedChild);
                }
            }

            return clone;
        }

        private static TreeNode<IValueDescriptor> CloneWithPredicateAndConvert(IReadOnlyTreeNode<IValueDescriptor> root,
            Func<IValueDescriptor, ConvertPredicateResult> predicate)
        {
            if (root == null)
            {
                return null;
            }

            // Without a predicate, a fallback ConvertPredicateResult is built from
            // ignoreNoPredicate (true) and the node's unchanged value. If the predicate returns
            // null, the same fallback is built, but with false.
            var @ignoreNoPredicate = predicate == null;
            var accept = predicate?.Invoke(root.Value);
            var overwrittenValue = accept ?? new ConvertPredicateResult(ignoreNoPredicate, root.Value);

            if (!overwrittenValue.Accept)
            {
                return null;
            }
            
            // Children come from the original tree, so the predicate sees the original child
            // values, not the converted ones.
            var clone = new TreeNode<IValueDescriptor>(overwrittenValue.Converted);

            foreach (var child in root.Children)
            {
                var clonedChild = CloneWithPredicateAndConvert(child, predicate);

                if (clonedChild != null)
                {
                    clone.AddChild(clonedChild);
                }
            }

            return clone;
        }

        /// <summary>
        /// Copies, through IValueDescriptorWritable, the descriptor properties that the
        /// constructors don't set, so a clone keeps the original's permissions, units, category and
        /// other copied settings.
        /// </summary>
        private void ApplyReadOnlyProperties(Component targetComponent)
        {
            IValueDescriptorWritable writable = targetComponent;
            writable.ConfigurationInfo = ConfigurationInfo;
            writable.UnitTextId = UnitTextId;
            writable.UnitId = UnitId;
            writable.IsOverridable = IsOverridable;
            writable.ValueCategory = ValueCategory;
            writable.InfoTextId = InfoTextId;
            writable.ReadPermission = ReadPermission;
            writable.WritePermission = WritePermission;
            writable.ReferencedValueIds = ReferencedValueIds;
            writable.DefaultTrendlineConfig = DefaultTrendlineConfig;
        }
    }
}
