/*
 * Measures a Karve's thrust and turning under the mod, one step at a time. Push runs a single 0.02
 * s step and turns the change in forward velocity back into a rate, and with the wind along +z it
 * compares directly with the ship's force fields. Those fields must read the same after every
 * step, so the mod is expected to scale the forces for a step and then put them back. The tests
 * cover the ramp, the crew bonus and its cap, turning, the ships left vanilla, and the debug log.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace BravaVan.TelviNix.Tests
{
    public class SpeedTests : PluginTest
    {
        // The force along the heading in one fixed step.
        private static float Push(Ship ship)
        {
            Rigidbody body = ship.GetComponent<Rigidbody>();
            float before = body.linearVelocity.z;
            Program.Step(ship, 1);
            // The change in forward velocity over one step, divided by its 0.02 s.
            return (body.linearVelocity.z - before) / 0.02f;
        }

        private static Ship Sailing(string prefab, Ship.Speed speed)
        {
            // Wind straight along the ship's +z heading.
            EnvMan.instance.m_windDir = new Vector3(0f, 0f, 1f);
            Ship ship = Program.BuildShip(prefab);
            ship.m_speed = speed;
            return ship;
        }

        [Fact]
        public void KarveInFullIsPushedHarderOnceTheRampHasPassed()
        {
            Ship ship = Sailing("Karve", Ship.Speed.Full);
            float sail = ship.m_sailForceFactor;

            // The first ramp step is just over vanilla: 1.5 over 2 s gives 1.005 times.
            Assert.InRange(Push(ship), sail * 1.001f, sail * 1.01f);
            // 100 more steps make 2 s, so the ramp is complete.
            Program.Step(ship, 100);
            Assert.Equal(sail * 1.5f, Push(ship), 3);
            // The field itself is back at its vanilla value after the step.
            Assert.Equal(sail, ship.m_sailForceFactor);

            // Two seated rowers fill the Karve's two seats: a crew factor of 1.1, and 1.5 × 1.1 =
            // 1.65.
            Program.AddPlayer(ship, true);
            Program.AddPlayer(ship, true);
            Program.Step(ship, 100);
            Assert.Equal(sail * 1.65f, Push(ship), 3);
            Assert.Equal(sail, ship.m_sailForceFactor);
        }

        [Fact]
        public void RowingAndTurningAreScaledAndRestoredEachStep()
        {
            Ship ship = Sailing("Karve", Ship.Speed.Slow);
            float row = ship.m_backwardForce;
            Program.Step(ship, 101);
            Assert.Equal(row * 1.5f, Push(ship), 3);
            // Back rows astern with the same scaled row force, now along -z.
            ship.m_speed = Ship.Speed.Back;
            Program.Step(ship, 101);
            Assert.Equal(-row * 1.5f, Push(ship), 3);
            Assert.Equal(row, ship.m_backwardForce);

            ship.m_rudder = 1f;
            Program.Step(ship, 1);
            // The vanilla turn rate, taken with the multiplier still at 1.
            float vanillaTurn = ship.GetComponent<Rigidbody>().angularVelocity.y;
            ShipConfig cfg = ShipSpeedPlugin.GetConfigForShip(ship);
            cfg.TurningSpeedMultiplier.Value = 2f;
            try
            {
                // Three steering fields doubled: 8 times the turn rate, step after step.
                for (int i = 0; i < 2; i++)
                {
                    Program.Step(ship, 1);
                    Assert.Equal(vanillaTurn * 8f, ship.GetComponent<Rigidbody>().angularVelocity.y, 4);
                }
            }
            finally
            {
                cfg.TurningSpeedMultiplier.Value = 1f;
            }
        }

        [Fact]
        public void StopAndModeChangesRestartTheRamp()
        {
            Ship ship = Sailing("Karve", Ship.Speed.Full);
            Program.Step(ship, 101);
            ship.m_speed = Ship.Speed.Stop;
            // One step in Stop resets the ramp, so back in Full the first push is again barely
            // above vanilla.
            Program.Step(ship, 1);
            ship.m_speed = Ship.Speed.Full;
            Assert.InRange(Push(ship), 1.001f, 1.01f);

            Program.Step(ship, 101);
            ship.m_speed = Ship.Speed.Slow;
            // Going from Full to Slow with no stop also restarts the ramp, now on the row force.
            Assert.InRange(Push(ship), ship.m_backwardForce * 1.001f, ship.m_backwardForce * 1.01f);
        }

        [Fact]
        public void CrewBonusCountsSeatedRowersUpToTheSeats()
        {
            Ship ship = Sailing("Karve", Ship.Speed.Full);
            // A standing player and a seated helmsman don't row, so only the third player counts;
            // two more seated players make three, capped at 2.
            Program.AddPlayer(ship, false);
            Program.AddPlayer(ship, true).m_controlledShip = ship;
            Program.AddPlayer(ship, true);
            Assert.Equal(1, ShipSpeedPlugin.CountActiveRowers(ship, 2));
            Program.AddPlayer(ship, true);
            Program.AddPlayer(ship, true);
            Assert.Equal(2, ShipSpeedPlugin.CountActiveRowers(ship, 2));

            ShipConfig cfg = ShipSpeedPlugin.GetConfigForShip(ship);
            // With the bonus off for sailing, Full gets only 1.5, while rowing in Slow still gets
            // 1.5 × 1.1 = 1.65.
            cfg.RowersAffectSailing.Value = false;
            try
            {
                Program.Step(ship, 101);
                Assert.Equal(ship.m_sailForceFactor * 1.5f, Push(ship), 3);
                ship.m_speed = Ship.Speed.Slow;
                Program.Step(ship, 101);
                Assert.Equal(ship.m_backwardForce * 1.65f, Push(ship), 3);
            }
            finally
            {
                cfg.RowersAffectSailing.Value = true;
            }
        }

        [Fact]
        public void DisabledUnknownOrForeignShipsStayVanilla()
        {
            Ship foreign = Sailing("Karve", Ship.Speed.Full);
            foreign.GetComponent<ZNetView>().m_owner = false;
            Ship disabled = Sailing("Karve", Ship.Speed.Full);
            // A prefab with no config section, a ship whose ZNetView isn't owned here, and a Karve
            // with Enabled off must each push exactly vanilla.
            foreach (Ship ship in new[] { Sailing("Longship", Ship.Speed.Full), foreign, disabled })
            {
                // Enabled is off only for the last ship in the list.
                ShipSpeedPlugin.Enabled.Value = ship != disabled;
                Program.Step(ship, 101);
                Assert.Equal(ship.m_sailForceFactor, Push(ship), 4);
            }
            ShipSpeedPlugin.Enabled.Value = true;
        }

        [Fact]
        public void DebugLoggingLogsEachModifiedStep()
        {
            Ship ship = Sailing("Karve", Ship.Speed.Full);
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                // This step runs with logging off and must log nothing.
                Program.Step(ship, 1);
                ShipSpeedPlugin.DebugLogging.Value = true;
                // Two logged steps give the two expected lines; the first shows the ramp's first
                // step with no rowers.
                Program.Step(ship, 2);
            }
            finally
            {
                ShipSpeedPlugin.DebugLogging.Value = false;
                Console.SetOut(console);
            }
            string[] lines = log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // Trim drops the \r that a Windows line ending leaves after splitting on \n.
            Assert.EndsWith("Ship=Karve(Clone) mode=Full rowers=0 crewX=1.00 sailX=1.01 rowX=1.00 turnX=1.00", lines[0].Trim());
        }
    }
}
