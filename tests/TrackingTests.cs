/*
 * Tests that drive a Session through text commands and check the compass and map bounty-dot
 * reports. Each test first reads the hyena bounty through HuntTests.Read so that a target exists.
 * It then changes the player position, settings, scene or enemy position and asserts on the
 * printed report line.
 */
using UnityEngine;
using Xunit;

namespace Bounties.Tests
{
    public class TrackingTests
    {
        [Fact]
        public void TheCompassShowsTheTargetsBearing()
        {
            using var game = new Session();
            // No bounty has been read yet, so there is no dot.
            Assert.Contains("Compass: no bounty dot.", game.Run("compass"));
            HuntTests.Read(game, HuntTests.Hyena);
            Assert.Contains("Compass: bounty dot at (132.8, -2.0) size 11 scale 1 colour RGBA(1.000, 0.830, 0.190, 1.000).", game.Run("compass"));
            Assert.Contains("Compass: no bounty dot.", game.Run("kill hyena1", "compass"));
        }

        [Fact]
        public void TheCompassHidesNearTargetsAndClampsOrHidesOffStripOnes()
        {
            using (var game = Session.WithSettings(("Compass hide distance", "5"), ("Compass edge opacity", "0.4"),
                ("Compass color", "00CCFF"), ("Compass size", "20"), ("Compass vertical offset", "5")))
            {
                HuntTests.Read(game, HuntTests.Hyena);
                // This is the near case, where the dot is hidden.
                Assert.Contains("Compass: no bounty dot.", game.Run("move 8 16", "compass"));
                // For a target off the strip, the edge opacity of 0.4 becomes the alpha and the
                // vertical offset of 5 becomes the y value.
                Assert.Contains("Compass: bounty dot at (275.0, 5.0) size 20 scale 1 colour RGBA(0.000, 0.800, 1.000, 0.400).", game.Run("move 0 50", "compass"));
            }
            // A fresh session keeps default settings except that the edge indicator is off.
            using (var game = Session.WithSettings(("Compass edge indicator", "false")))
            {
                HuntTests.Read(game, HuntTests.Hyena);
                // With the edge indicator off, the same off-strip target is hidden instead of
                // clamped.
                Assert.Contains("Compass: no bounty dot.", game.Run("move 0 50", "compass"));
                Assert.Contains("Compass: bounty dot at (-225.0, -2.0)", game.Run("move 20 10", "compass"));
            }
        }

        [Fact]
        public void TheMapShowsTheTargetWhileOpenInTheRegion()
        {
            using var game = Session.WithSettings(("Map size", "30"), ("Map color", "00CCFF"));
            HuntTests.Read(game, HuntTests.Hyena);
            Assert.Contains("Map: bounty dot at (10.4, 20.7) size 30 scale 1 colour RGBA(0.000, 0.800, 1.000, 1.000).", game.Run("map"));
            // The enemy is moved directly, without a command, and the next map report shows the
            // new position.
            game.Enemy("hyena1").transform.position = new Vector3(-10, 0, 0);
            Assert.Contains("Map: bounty dot at (-10.4, 0.0)", game.Run("map"));
            Assert.Contains("Map: no bounty dot.", game.Run("close"));
            // In the town scene there is no dot, and going back to the region restores it.
            Assert.Contains("Map: no bounty dot.", game.Run("scene " + Session.Town, "map"));
            Assert.Contains("Map: bounty dot", game.Run("scene " + Session.Region, "map"));
            Assert.Contains("Map: no bounty dot.", game.Run("kill hyena1", "map"));
        }
    }
}
