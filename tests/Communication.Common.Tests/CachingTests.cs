/*
 * Round-trip tests for the cache layer. JsonCacheFileHandler writes component menu trees and
 * TreeNode graphs of several value types to files and reads them back, with or without a pass
 * phrase. CacheManager serves an item from memory in the process that set it, and a second manager
 * over the same directory finds it in a file. Each test instance gets its own temp directory, and
 * Dispose deletes it, so tests never see each other's cache files. The checks focus on what plain
 * JSON would lose: shared instances, parent links, the concrete descriptor type, and referenced
 * min/max ids.
 */
using System.Runtime.Caching;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Caching.FileHandling;
using Communication.Common.Data.Collections;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.Common.Values.Descriptor;
using Xunit;

namespace Communication.Common.Tests
{
    /// <summary>
    /// Component menu trees and other cache objects written to cache files and read back.
    /// </summary>
    public class CachingTests : IDisposable
    {
        /// <summary>
        /// Only the path is computed here. The "N" format gives 32 hex digits without dashes, so
        /// parallel instances never collide. Dispose checks Exists because a test that never
        /// writes, such as the null-value one, leaves no directory behind.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "cc-tests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(_directory))
            {
                // Delete needs recursive set to true because cache files remain inside; a
                // non-recursive delete of a non-empty directory throws IOException.
                Directory.Delete(_directory, true);
            }
        }

        /// <summary>
        /// Runs once unencrypted (null key) and once with a pass phrase. Only the encrypted run
        /// reaches the extra checks at the end of the method.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("test-pass-phrase")]
        public void ComponentTreeWithSharedDescriptorsRoundTrips(string encKey)
        {
            // This one descriptor instance is added under both menus. After the round trip,
            // Assert.Same requires both menus to point at one object again, so the serializer must
            // keep references. The 90 passed here is checked again as the static maximum.
            var shared = new FloatValueDescriptor("temp", 1, -10, 90, 20) { CaptionTextId = new TextId("TXT_TEMP") };
            // Min and max come from other values by id rather than as constants. The test checks
            // that "pumpMin" and "pumpMax" survive the round trip.
            var limited = IntValueDescriptor.CreateWithReferencedMinMaxValue("pump", "pumpMin", "pumpMax", 5);
            var component = new Component("boiler", ComponentType.Boiler, 1, new ConstantTextId("Boiler"));
            // AddChild returns the new child node, which then receives entries. menu1 and menu2
            // are later read as SubMenus[0] and SubMenus[1], so insertion order matters.
            var menu1 = component.Values.AddChild(ValueDescriptorUtils.CreateSimpleMenu(new TextId("TXT_MENU_1")));
            var menu2 = component.Values.AddChild(ValueDescriptorUtils.CreateSimpleMenu(new TextId("TXT_MENU_2")));
            menu1.AddChild(shared);
            menu1.AddChild(limited);
            menu2.AddChild(shared);
            // The context comes out of the factory and must be passed to the handler together with
            // the options it belongs to.
            var options = JsonCacheFileHandler.CreateSerializerOptionsForComponentMenuTrees(out var context, 2048);
            var handler = new JsonCacheFileHandler(options, context);

            // Both calls use the same file name and key. Only the matching pair can read the file
            // back.
            Assert.True(handler.TrySerialize(_directory, "comp.jcache", new List<Component> { component }, encKey));
            Assert.True(handler.TryDeserialize(_directory, "comp.jcache", out List<Component> read, encKey));

            var readComponent = Assert.Single(read);
            Assert.Equal(ComponentType.Boiler, readComponent.Type);
            // CreateSimpleMenu yields a grouping-entry value, and that category must survive for
            // the second menu as well.
            Assert.Equal(ValueCategory.GroupingEntry, readComponent.SubMenus[1].Value.ValueCategory);
            var readShared = Assert.IsType<FloatValueDescriptor>(readComponent.SubMenus[0].Children[0].Value);
            Assert.Same(readShared, readComponent.SubMenus[1].Children[0].Value);
            // The parent link is restored to the very node object that holds the child, not to an
            // equal copy.
            Assert.Same(readComponent.SubMenus[0], readComponent.SubMenus[0].Children[0].Parent);
            Assert.Equal(new TextId("TXT_TEMP"), readShared.CaptionTextId);
            Assert.True(readShared.TryGetStaticNumericMaxValue(out var max) && max == 90);
            readComponent.SubMenus[0].Children[1].Value.GetReferencedMinMaxValueIds(out var minId, out var maxId);
            Assert.Equal(("pumpMin", "pumpMax"), (minId, maxId));
            if (encKey != null)
            {
                // With a key, the file holds no readable caption id, which shows the content is
                // transformed and not just stored.
                Assert.DoesNotContain("TXT_TEMP", File.ReadAllText(Path.Combine(_directory, "comp.jcache")));
                // A wrong pass phrase makes TryDeserialize report false instead of throwing.
                Assert.False(handler.TryDeserialize(_directory, "comp.jcache", out List<Component> _, "other-pass-phrase"));
            }
        }

        /// <summary>
        /// Sets an item through one manager, then reads it through a second manager over the same
        /// directory. Then it removes the item and checks that it is gone.
        /// </summary>
        [Fact]
        public void CacheManagerKeepsItemsInMemoryAndFiles()
        {
            // Default options suffice here. The list is declared as IValueDescriptor, yet the file
            // must restore the concrete BooleanValueDescriptor.
            var options = JsonCacheFileHandler.CreateDefaultSerializerOptions();
            var items = new List<IValueDescriptor> { new BooleanValueDescriptor("on", true) };
            // The using block disposes the writer before the reader exists, so the reader cannot
            // share the writer's in-memory state.
            using (var writer = new CacheManager("writer", new CacheItemPolicy(), _directory) { SerializerOptions = options })
            {
                Assert.True(writer.Set("items", items));
                Assert.True(writer.Get("items", out List<IValueDescriptor> fromMemory));
                // Getting the same instance back proves the value came from memory, without a
                // serialize/deserialize step.
                Assert.Same(items, fromMemory);
            }

            using var reader = new CacheManager("reader", new CacheItemPolicy(), _directory) { SerializerOptions = options };
            // The reader was just created, so this hit must come from the file written by the
            // writer.
            Assert.True(reader.Get("items", out List<IValueDescriptor> fromFile));
            var descriptor = Assert.IsType<BooleanValueDescriptor>(Assert.Single(fromFile));
            Assert.True(descriptor.HasDefaultValue && descriptor.DefaultValue);

            // After Remove with true, neither Exists nor Get finds the key, so the file copy is
            // gone as well as the memory copy.
            Assert.True(reader.Remove("items", true));
            Assert.False(reader.Exists("items"));
            Assert.False(reader.Get("items", out List<IValueDescriptor> _));
        }

        [Fact]
        public void TreeNodeWithNullValueRoundTrips()
        {
            // The root holds a null value. The round trip must keep it null and still restore the
            // child's concrete type.
            var tree = new TreeNode<IValueDescriptor>(null);
            tree.AddChild(new BooleanValueDescriptor("on", true));
            var options = JsonCacheFileHandler.CreateSerializerOptionsForComponentMenuTrees(out var context, 2048);
            var handler = new JsonCacheFileHandler(options, context);

            Assert.True(handler.TrySerialize(_directory, "tree.jcache", tree));
            Assert.True(handler.TryDeserialize(_directory, "tree.jcache", out TreeNode<IValueDescriptor> read));
            Assert.Null(read.Value);
            Assert.IsType<BooleanValueDescriptor>(Assert.Single(read.Children).Value);
        }

        [Fact]
        public void TreeNodesWithValueTypesAndListsRoundTrip()
        {
            var options = JsonCacheFileHandler.CreateSerializerOptionsForComponentMenuTrees(out var context, 2048);
            var handler = new JsonCacheFileHandler(options, context);
            // Decimal values are compared exactly, so 1.5m and 2.25m must come back without
            // floating-point drift.
            var decimals = new TreeNode<decimal>(1.5m);
            decimals.AddChild(2.25m);
            // DateTime equality compares ticks and ignores Kind, so this checks the instant but
            // not that Utc is kept.
            var times = new TreeNode<DateTime?>(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc));
            // A list as the node value checks that collections are serialized as values and not as
            // tree children.
            var lists = new TreeNode<List<int>>([1, 2]);

            Assert.True(handler.TrySerialize(_directory, "decimals.jcache", decimals));
            Assert.True(handler.TrySerialize(_directory, "times.jcache", times));
            Assert.True(handler.TrySerialize(_directory, "lists.jcache", lists));
            Assert.True(handler.TryDeserialize(_directory, "decimals.jcache", out TreeNode<decimal> readDecimals));
            Assert.True(handler.TryDeserialize(_directory, "times.jcache", out TreeNode<DateTime?> readTimes));
            Assert.True(handler.TryDeserialize(_directory, "lists.jcache", out TreeNode<List<int>> readLists));
            Assert.Equal((1.5m, 2.25m), (readDecimals.Value, Assert.Single(readDecimals.Children).Value));
            Assert.Equal(times.Value, readTimes.Value);
            Assert.Equal([1, 2], readLists.Value);
        }

        [Fact]
        public void CacheManagerSetWithNullValueReturnsFalse()
        {
            // This overload takes no directory, and the test writes nothing.
            using var cache = new CacheManager("nulls", new CacheItemPolicy());

            // A null value is refused with false rather than stored.
            Assert.False(cache.Set("key", null));
        }
    }
}
