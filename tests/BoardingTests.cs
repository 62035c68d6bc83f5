/*
 * Checks boarding by the hull on ships from Program.BuildShip: the prompt, where a player who uses
 * it from the water ends up, and when it refuses. Swimmer makes a player who is in no ship, at (6,
 * -1, 0) and moving, so a successful use shows as a new position with the velocity cleared. The
 * expected points trace where the deck point comes from: the ladder's target if there is one,
 * otherwise the top of the ship's solid colliders.
 */
using UnityEngine;
using Xunit;

namespace BravaVan.TelviNix.Tests
{
    public class BoardingTests : PluginTest
    {
        private static Player Swimmer()
        {
            Player player = Program.AddPlayer(null, false);
            player.transform.position = new Vector3(6f, -1f, 0f);
            // Non-zero, so the test can see that boarding clears it.
            player.GetComponent<Rigidbody>().linearVelocity = new Vector3(1f, 2f, 3f);
            return player;
        }

        private static Vector3 BoardPoint(Ship ship)
        {
            Player player = Swimmer();
            Assert.True(ship.GetComponent<BoardShipHullInteractable>().Interact(player, false, false));
            return player.transform.position;
        }

        [Fact]
        public void UsingTheHullPutsThePlayerOnTheDeck()
        {
            BoardShipHullInteractable hull = Program.BuildShip("Karve").GetComponent<BoardShipHullInteractable>();
            Assert.Equal("[<color=yellow><b>E</b></color>] Board ship", hull.GetHoverText());
            Assert.Equal("Ship", hull.GetHoverName());

            Player player = Swimmer();
            // Horizontally the deck point lies √5 ≈ 2.24 from the pivot, so moving 0.75 toward it
            // scales (1, -2) by about 0.665, giving x 0.66 and z -1.33.
            Assert.True(hull.Interact(player, false, false));
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The deck point (1, 1.2, -2), 0.75 toward the pivot and 0.45 up.
            Assert.Equal("(0.66, 1.65, -1.33)", player.transform.position.ToString());
            Assert.Equal(player.transform.position, body.position);
            Assert.Equal(Vector3.zero, body.linearVelocity);
            Assert.Equal(Vector3.zero, body.angularVelocity);
        }

        [Fact]
        public void HeldUseOtherUsersAndTheSettingsOffMoveNobody()
        {
            BoardShipHullInteractable hull = Program.BuildShip("Karve").GetComponent<BoardShipHullInteractable>();
            Player player = Swimmer();
            // A held use boards nobody.
            Assert.False(hull.Interact(player, true, false));
            // A Humanoid that isn't a Player is refused.
            Assert.False(hull.Interact(new GameObject("Troll").AddComponent<Humanoid>(), false, false));
            // Either switch off must refuse the use and empty both hover strings; finally turns
            // each back on for the next pass and for later tests.
            foreach (BepInEx.Configuration.ConfigEntry<bool> setting in new[] { ShipSpeedPlugin.BoardShipAnywhere, ShipSpeedPlugin.Enabled })
            {
                setting.Value = false;
                try
                {
                    Assert.False(hull.Interact(player, false, false));
                    Assert.Equal("", hull.GetHoverText() + hull.GetHoverName());
                }
                finally
                {
                    setting.Value = true;
                }
            }
            // None of the refused uses moved the swimmer.
            Assert.Equal(new Vector3(6f, -1f, 0f), player.transform.position);
        }

        [Fact]
        public void WithoutALadderTheDeckComesFromTheSolidColliders()
        {
            // Named as a Karve, so it has config, but it has no ladder and no colliders yet.
            GameObject bare = new GameObject("Karve(Clone)");
            bare.AddComponent<ZNetView>();
            bare.AddComponent<Rigidbody>();
            // With forward +z, right is Cross(up, forward) = +x, so the ship's left is -x.
            Ship ship = bare.AddComponent<Ship>();
            // No collider: 1.5 above the pivot, 0.75 toward the ship's left.
            Assert.Equal("(-0.75, 1.95, 0.00)", BoardPoint(ship).ToString());

            // Both heights add the same 0.45 lift as the ladder case: 1.5 + 0.45 = 1.95 above and
            // 1.1 + 0.45 = 1.55 below.
            GameObject hull = new GameObject("hull");
            hull.transform.SetParent(bare.transform);
            hull.AddComponent<Collider>().bounds = new Bounds(new Vector3(0f, 0.5f, 2f), new Vector3(2f, 1f, 4f));
            // One solid collider on a child and one on the ship: both count toward the bounds.
            bare.AddComponent<Collider>().bounds = new Bounds(new Vector3(0f, 0f, -2f), new Vector3(2f, 2f, 4f));
            Collider trigger = bare.AddComponent<Collider>();
            trigger.isTrigger = true;
            // It reaches far beyond both and would raise the top to 10 if triggers counted.
            trigger.bounds = new Bounds(new Vector3(0f, 0f, 8f), new Vector3(20f, 20f, 20f));
            // Solid bounds from (-1, -1, -4) to (1, 1, 4): the top at the centre, 1.1 high.
            Assert.Equal("(-0.75, 1.55, 0.00)", BoardPoint(ship).ToString());
        }
    }
}
