/*
 * Builds a tree of value descriptors from the menu, parameter, current value and text lists that a
 * Legacy controller replies with. GenerateFullMenuTree first runs FilterUnwantedMenuEntries, which
 * drops obsolete display types and, for Ltc3200 controllers, a fixed set of levels.
 * GenerateTreeRecursive then hangs under each entry the entries whose CurrentLevel equals its
 * NextLevel, starting at level 1 below a synthetic root. For Ltc3000 controllers a blank-captioned
 * top menu is then flattened into the root. GetVisibleTree uses no instance state and copies an
 * existing tree, keeping only nodes that pass the component visibility check.
 */
using Common;
using Common.Util;

using System;
using System.Collections.Generic;
using System.Linq;

using Communication.Common.Data.Collections;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Communication.Legacy.Caching;
using Communication.Legacy.ProtocolImpl;
using Communication.Legacy.State;

using log4net;

namespace Communication.Legacy.Util
{
    internal class MenuTreeUtil
    {
        public static class TreeGenerationDefinitions
        {
            /// <summary>
            /// A menu entry whose NextLevel equals this value opens no sub menu and becomes a leaf.
            /// </summary>
            public const int MENU_ENTRY_NO_SUB_LEVEL = 0;
            /// <summary>
            /// Top-level menu entries carry this CurrentLevel; the same value is also compared with
            /// ListIndex when looking for the Ltc3000 system menu.
            /// </summary>
            public const int MENU_TREE_ROOT_LEVEL = 1;
        }

        private readonly Context _context;

        private readonly ILog _logger;

        private readonly ValueDescriptorUtil _descriptorUtil;

        public MenuTreeUtil(Context context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _logger = _context.Logger;

            // Turns each menu entry, together with the parameter, current value, text and counter
            // lists, into a descriptor during tree generation.
            _descriptorUtil = new ValueDescriptorUtil(_context);
        }

        /// <summary>
        /// Returns a tree rooted at a synthetic "root" node whose children are the level 1 entries.
        /// Throws ArgumentException, also for null, when menuEntries has no entries; if filtering
        /// leaves no entries, only the root is returned.
        /// </summary>
        public TreeNode<ValueDescriptorLegacyWrapper> GenerateFullMenuTree(
            IReadOnlyList<MenuListEntryReply> menuEntries,
            BoilerControllerType type,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterEntries,
            IReadOnlyDictionary<ushort, CurrentValuesListEntryReply> currentValueEntries,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts,
            IReadOnlyDictionary<ushort, byte> counterValuesInformation)
        {
            if (menuEntries == null || menuEntries.Count == 0)
            {
                throw new ArgumentException("Menu entries list was empty!", nameof(menuEntries));
            }

            menuEntries = FilterUnwantedMenuEntries(menuEntries, type);

            // Display type values with no MenuEntryDisplayType member are only logged, not
            // removed, so their entries still take part in tree generation.
            var unknownDisplayTypes = menuEntries
                                      .Select(x => x.DisplayType)
                                      .Distinct()
                                      .Where(x => !Enum.IsDefined(typeof(MenuEntryDisplayType), x))
                                      .ToList();
            if (unknownDisplayTypes.IsNotEmpty())
            {
                _logger.Error($"Received {unknownDisplayTypes.Count} unknown menu entry display types (decimal value): {string.Join<MenuEntryDisplayType>(", ", unknownDisplayTypes)}");
            }

            // The root descriptor is a plain string descriptor set to the Menu category and paired
            // with a menu entry that sets only Caption, so every node, the root included, has a
            // MenuEntry.
            var menuTreeRootEntry = new StringValueDescriptor("root");
            ((IValueDescriptorWritable)menuTreeRootEntry).ValueCategory = ValueCategory.Menu;
            var tree = new TreeNode<ValueDescriptorLegacyWrapper>(
                new ValueDescriptorLegacyWrapper(menuTreeRootEntry, new MenuListEntryReply
                                                                        {
                                                                            Caption = "root",
                                                                        }));
            // Generation starts with the entries whose CurrentLevel is 1 and follows NextLevel
            // links downwards.
            GenerateTreeRecursive(tree, TreeGenerationDefinitions.MENU_TREE_ROOT_LEVEL, menuEntries, type, parameterEntries, currentValueEntries, stringParameterTexts, counterValuesInformation);
            // If system menu entries are just below the root level of the returned tree, remove that level.
            if (type != BoilerControllerType.Ltc3000 || tree.Children.Count <= 0)
            {
                return tree;
            }

            // FirstOrDefault means only the first matching top-level child is flattened; if none
            // matches, the tree is returned as built.
            var systemMenu = tree.Children.FirstOrDefault(x => x.Value.MenuEntry.ListIndex == TreeGenerationDefinitions.MENU_TREE_ROOT_LEVEL
                                                               && UniqueIdUtil.GetCategory(x.Value.MenuEntry.DisplayType) == ValueCategory.Menu
                                                               && x.Children.Count > 0
                                                               && string.IsNullOrWhiteSpace(x.Value.MenuEntry.Caption));
            if (systemMenu == null)
            {
                return tree;
            }

            // The position is looked up so that the system menu's children can take its place
            // among the root's children; -1 leaves the tree unchanged.
            var systemMenuLevel = tree.IndexOf(systemMenu);
            if (systemMenuLevel != -1)
            {
                // Children are inserted from last to first at the index held in systemMenuLevel,
                // which InsertChild takes by ref and so may move between calls; the system menu
                // node itself is removed only after all of them are inserted.
                for (var i = systemMenu.Children.Count - 1; i >= 0; i--)
                {
                    tree.InsertChild(ref systemMenuLevel, systemMenu.Children[i]);
                }
                tree.RemoveChild(systemMenu);
            }

            return tree;
        }

        /// <summary>
        /// Filtering stays lazy until ToList, so the removal counters and the system-menu flag
        /// captured by the lambdas only hold their final values once the list is built, during that
        /// single enumeration.
        /// </summary>
        public IReadOnlyList<MenuListEntryReply> FilterUnwantedMenuEntries(IReadOnlyList<MenuListEntryReply> menuEntries, BoilerControllerType type)
        {
            var obsoleteRemoved = 0;
            var customRemoved = 0;
            IEnumerable<MenuListEntryReply> entriesEnumerable =
                menuEntries.Where(x =>
                                  {
                                      // Entries dropped here never reach the Ltc3200 filter, so
                                      // they count only towards obsoleteRemoved.
                                      if (x.DisplayType.IsObsolete())
                                      {
                                          // Obsolete ones are just not supported for now.
                                          obsoleteRemoved++;
                                          return false;
                                      }

                                      return true;
                                  });

            if (type == BoilerControllerType.Ltc3200)
            {
                var systemMenuProcessed = false;
                entriesEnumerable = entriesEnumerable.Where(x =>
                                                            {
                                                                // An entry is dropped if it sits inside an ignored
                                                                // level or opens one. For example, entries with
                                                                // CurrentLevel 804 or with NextLevel 605 are
                                                                // removed, and an entry with CurrentLevel 230 is
                                                                // removed while one with NextLevel 230 is kept.
                                                                if (CustomHandlingDefinitionsLtc3200.IGNORED_LEVELS_LTC_3200.Contains(x.CurrentLevel)
                                                                    || CustomHandlingDefinitionsLtc3200.IGNORED_SUB_LEVELS_LTC_3200.Contains(x.NextLevel))
                                                                {
                                                                    customRemoved++;
                                                                    return false;
                                                                }

                                                                // Only the first remaining entry that opens level
                                                                // 600 is kept. Because GenerateTreeRecursive builds
                                                                // a level's sub tree under every entry that opens
                                                                // it, any later ones would repeat the level 600
                                                                // entries elsewhere in the tree.
                                                                if (CustomHandlingDefinitionsLtc3200.MENU_LEVEL_BOILER_PLANT == x.NextLevel)
                                                                {
                                                                    if (systemMenuProcessed)
                                                                    {
                                                                        customRemoved++;
                                                                        return false;
                                                                    }

                                                                    systemMenuProcessed = true;
                                                                }

                                                                return true;
                                                            })
                                                  .Select(menuEntry =>
                                                          {
                                                              // The kept level 600 entry is replaced by the result
                                                              // of RewritePermission with Permission.All; every
                                                              // other entry passes through unchanged.
                                                              if (CustomHandlingDefinitionsLtc3200.MENU_LEVEL_BOILER_PLANT == menuEntry.NextLevel)
                                                              {
                                                                  return menuEntry.RewritePermission(Permission.All);
                                                              }

                                                              return menuEntry;
                                                          });
            }

            // Materializing here runs every filter, which the counts in the log message below
            // depend on.
            var filteredEntries = entriesEnumerable.ToList();
            if (obsoleteRemoved + customRemoved > 0)
            {
                _logger.Debug($"Discarded {obsoleteRemoved + customRemoved} menu entries ({obsoleteRemoved} " +
                              $"obsolete marked display type entries and {customRemoved} controller specific entries).");
            }

            return filteredEntries;
        }

        /// <summary>
        /// Builds a new tree with the same root value and, below it, new nodes for visible values
        /// only; the input tree is not modified. The callback tracks the chain of copied ancestors
        /// on a stack driven by the traversal level.
        /// </summary>
        public static IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> GetVisibleTree(
            IReadOnlyTreeNode<ValueDescriptorLegacyWrapper> rootNode,
            VisibilityCheckParams visibilityCheckParams)
        {
            var root = new TreeNode<ValueDescriptorLegacyWrapper>(rootNode.Value);

            var isFirst = true;
            var lastLevel = int.MinValue;
            var parentsStack = new Stack<TreeNode<ValueDescriptorLegacyWrapper>>();
            var tmpEntry = root;
            rootNode.Traverse((nodeValue, levelInt) =>
                              {
                                  // The first callback is taken to be the root, which is already
                                  // copied above, and it is answered with true.
                                  if (isFirst)
                                  {
                                      isFirst = false;
                                      return true;
                                  }

                                  // Trace for nodes A, A1 and B at levels 1, 2 and 1: A is deeper
                                  // than int.MinValue, so the root copy is pushed and A goes under
                                  // it; A1 is deeper, so A's copy is pushed and A1 goes under A; B
                                  // is one level up, so one parent is popped and B goes under the
                                  // root again.
                                  if (levelInt > lastLevel)
                                  {
                                      // tmpEntry holds the last copied node, which becomes the
                                      // parent for a deeper level; after the level goes up it
                                      // stays null until another node is copied.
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
                                  
                                  // Hidden nodes are not copied, and the visibility result is
                                  // returned to Traverse, so it receives false for each of them.
                                  var isComponentVisible = ComponentVisibilityUtil.IsComponentValueVisible(nodeValue.ValueDescriptor, visibilityCheckParams);
                                  if (isComponentVisible)
                                  {
                                      tmpEntry = new TreeNode<ValueDescriptorLegacyWrapper>(nodeValue);
                                      parentsStack.Peek().AddChild(tmpEntry);
                                  }

                                  return isComponentVisible;
                              });

            return root;
        }

        /// <summary>
        /// Adds to root a node for each entry at menuEntryLevel, in list order, building that
        /// node's whole sub tree through NextLevel before attaching it. Each call scans the whole
        /// entry list.
        /// </summary>
        private void GenerateTreeRecursive(
            TreeNode<ValueDescriptorLegacyWrapper> root,
            int menuEntryLevel,
            IReadOnlyCollection<MenuListEntryReply> allEntries,
            BoilerControllerType type,
            IReadOnlyDictionary<ushort, ParameterListEntryReply> parameterEntries,
            IReadOnlyDictionary<ushort, CurrentValuesListEntryReply> currentValueEntries,
            IReadOnlyList<StringParameterTextsListEntryReply> stringParameterTexts,
            IReadOnlyDictionary<ushort, byte> counterValuesInformation)
        {
            foreach (var menuEntry in allEntries.Where(x => x.CurrentLevel == menuEntryLevel))
            {
                var descriptor = _descriptorUtil.ConvertToValueDescriptor(
                                                    menuEntry,
                                                    currentValueEntries,
                                                    parameterEntries,
                                                    stringParameterTexts,
                                                    counterValuesInformation,
                                                    type);
                // Skipping a null descriptor also skips everything below that entry, because its
                // NextLevel is never visited from here.
                if (descriptor == null)
                {
                    // A sub value descriptor will be ignored, continue with generation of the tree!
                    continue;
                }

                var node = new TreeNode<ValueDescriptorLegacyWrapper>(new ValueDescriptorLegacyWrapper(descriptor, menuEntry));
                if (menuEntry.NextLevel == TreeGenerationDefinitions.MENU_ENTRY_NO_SUB_LEVEL)
                {
                    root.AddChild(node);
                    continue;
                }

                // A level opened by several entries is built again under each of them.
                GenerateTreeRecursive(node, menuEntry.NextLevel, allEntries, type, parameterEntries, currentValueEntries, stringParameterTexts, counterValuesInformation);
                root.AddChild(node);
            }
        }

        /// <summary>
        /// Level numbers that FilterUnwantedMenuEntries treats specially for Ltc3200 controllers.
        /// </summary>
        private static class CustomHandlingDefinitionsLtc3200
        {
            /// <summary>
            /// Only the first entry that opens this level survives filtering, and it is given
            /// Permission.All.
            /// </summary>
            public const int MENU_LEVEL_BOILER_PLANT = 600;

            /// <summary>
            /// An entry whose CurrentLevel is listed here is removed, which drops the contents of
            /// these menus.
            /// </summary>
            public static readonly IReadOnlyCollection<int> IGNORED_LEVELS_LTC_3200 = new List<int>
                                                                                         {
                                                                                             // Not supported IDs
                                                                                             // => Info-Points
                                                                                             804,
                                                                                             805,
                                                                                             // => Heating circuits
                                                                                             // NOTE See UI Backlog: Ticket #10150
                                                                                             605,
                                                                                             // => Extension modules
                                                                                             608,

                                                                                             // => System with KWL:
                                                                                             //    Due to lack of knowledge about the ventilation control by many boiler programmers, these points are emoved
                                                                                             230,
                                                                                             350,
                                                                                             430,
                                                                                             103,
                                                                                             573,
                                                                                         };

            /// <summary>
            /// An entry whose NextLevel is listed here is removed, which drops the entries that
            /// open these menus. 230, 350, 430, 103 and 573 appear only in the list above, so
            /// entries that open those levels are kept while their contents are removed.
            /// </summary>
            public static readonly IReadOnlyCollection<int> IGNORED_SUB_LEVELS_LTC_3200 = new List<int>
                                                                                              {
                                                                                                  // Not supported IDs
                                                                                                  // => Info-Points
                                                                                                  804,
                                                                                                  805,
                                                                                                  // => Heating circuits
                                                                                                  605,
                                                                                                  // => Extension modules
                                                                                                  608
                                                                                              };
        }
    }
}
