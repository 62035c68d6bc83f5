/*
 * Checks that the wind the game reports follows the heading of the ship the local player steers,
 * and only while that ship's type has Tailwind on, the mod is enabled and the ship sails in Half
 * or Full. Steered builds a Karve with a heading and makes a new local player its helmsman.
 * WithTailwind turns the setting on around a test, then turns it off and clears the local player,
 * so later tests see the game's wind.
 */
using System;
using UnityEngine;
using Xunit;

namespace BravaVan.TelviNix.Tests
{
    public class TailwindTests : PluginTest
    {
        private static Ship Steered(Ship.Speed speed, Vector3 heading)
        {
            EnvMan.instance.m_windDir = Program.Wind;
            Ship ship = Program.BuildShip("Karve");
            ship.m_speed = speed;
            ship.transform.forward = heading;
            Player.m_localPlayer = Program.AddPlayer(ship, false);
            Player.m_localPlayer.m_controlledShip = ship;
            return ship;
        }

        private static void WithTailwind(Action test)
        {
            // Every Karve shares its type's config, so this ship serves only to find it.
            ShipConfig cfg = ShipSpeedPlugin.GetConfigForShip(Program.BuildShip("Karve"));
            cfg.Tailwind.Value = true;
            try
            {
                test();
            }
            finally
            {
                cfg.Tailwind.Value = false;
                Player.m_localPlayer = null;
            }
        }

        [Fact]
        public void WindBlowsAlongTheHeadingOfTheShipTheLocalPlayerSteers()
        {
            WithTailwind(() =>
            {
                Ship ship = Steered(Ship.Speed.Full, new Vector3(0.48f, 0.6f, 0.64f));
                // The heading's vertical part is dropped and the rest renormalized: (0.48, 0,
                // 0.64) has length 0.8, which gives (0.6, 0, 0.8).
                Assert.Equal("(0.60, 0.00, 0.80)", EnvMan.instance.GetWindDir().ToString());
                ship.transform.forward = new Vector3(0.6f, 0f, 0.8f);
                Program.Step(ship, 1);
                // The first ramp step in Full: 1.5 over 2 s at 0.02 s gives 1.005.
                Assert.Equal(1.005f, ship.GetComponent<Rigidbody>().linearVelocity.magnitude / 0.02f, 4);
            });
        }

        [Fact]
        public void GameWindStaysUnlessTheLocalPlayerSailsATailwindShip()
        {
            Steered(Ship.Speed.Full, new Vector3(0f, 0f, 1f));
            Assert.Equal(Program.Wind, EnvMan.instance.GetWindDir());
            WithTailwind(() =>
            {
                Steered(Ship.Speed.Slow, new Vector3(0f, 0f, 1f));
                Assert.Equal(Program.Wind, EnvMan.instance.GetWindDir());

                // A heading straight up has nothing left once flattened, so the game's wind stays.
                Steered(Ship.Speed.Half, new Vector3(0f, 1f, 0f));
                Assert.Equal(Program.Wind, EnvMan.instance.GetWindDir());

                Ship ship = Steered(Ship.Speed.Half, new Vector3(0f, 0f, 1f));
                Assert.Equal(new Vector3(0f, 0f, 1f), EnvMan.instance.GetWindDir());
                // Turning Enabled off restores the game's wind at once, with the ship still
                // steered.
                ShipSpeedPlugin.Enabled.Value = false;
                Assert.Equal(Program.Wind, EnvMan.instance.GetWindDir());
                ShipSpeedPlugin.Enabled.Value = true;
                // Another player at the helm doesn't count: only the local player's ship is
                // followed.
                Player.m_localPlayer.m_controlledShip = null;
                Program.AddPlayer(ship, false).m_controlledShip = ship;
                Assert.Equal(Program.Wind, EnvMan.instance.GetWindDir());
            });
        }
    }
}
