/*
 * Checks two world rules, each on a freshly started world: entity ids follow their objects as they
 * are enabled, disabled, destroyed or reconfigured, and the event window returns its newest
 * entries in order.
 */
using System.Linq;
using Platform.World;
using UnityEngine;
using Xunit;

namespace Ashgrid.Tests
{
    public class WorldTests
    {
        [Fact]
        public void EntityIdsFollowTheirObjectsBeingEnabledAndDisabled()
        {
            TestWorld.Start();
            var a = new GameObject("Stone Table").AddComponent<WorldEntity>();
            var b = new GameObject("Stone Table").AddComponent<WorldEntity>();
            // The name is turned into a lowercase hyphenated id, and a second object with the same
            // name gets a numeric suffix.
            Assert.Equal("stone-table", a.Id);
            Assert.Equal("stone-table-2", b.Id);
            a.gameObject.SetActive(false);
            // A disabled object's id drops out of the lookup, and enabling it again puts it back.
            Assert.False(WorldEntity.TryGet("stone-table", out _));
            Assert.True(WorldEntity.TryGet("stone-table-2", out var found) && found == b);
            a.gameObject.SetActive(true);
            Assert.True(WorldEntity.TryGet("stone-table", out found) && found == a);
            Object.Destroy(b.gameObject);
            // Destroy takes effect only after a frame, so one runs before the lookup is checked.
            EngineLoop.Frame();
            Assert.False(WorldEntity.TryGet("stone-table-2", out _));

            // Configured after it was enabled, as the builder may: found under the chosen id alone.
            var c = new GameObject("Spare Barrel").AddComponent<WorldEntity>();
            c.Configure("water-barrel", "Water barrel", "A barrel.", "prop");
            Assert.True(WorldEntity.TryGet("water-barrel", out found) && found == c);
            Assert.False(WorldEntity.TryGet("spare-barrel", out _));
        }

        [Fact]
        public void SinceGivesTheNewestEntriesOldestFirst()
        {
            TestWorld.Start();
            var from = WorldEvents.NextSeq;
            for (var i = 0; i < 5; i++) WorldEvents.Record("tester", "event " + i, Vector3.zero);
            // With a cap of 3, only the newest three of the five events come back, oldest first.
            var window = WorldEvents.Since(from + 1, 3);
            Assert.Equal(new[] { "event 2", "event 3", "event 4" }, window.Select(e => e.Text));
        }
    }
}
