/*
 * Harmony patches that change ship handling and add boarding. The CustomFixedUpdate patch works
 * only on ships this client owns. It scales sail force for Half and Full, backward force for Slow
 * and Back, and steering values in any mode, using per-ship config, active rower count and a
 * per-ship ramp. It saves the originals in a State object and restores them in the postfix. Ramp
 * values live in a static dictionary keyed by instance ID and are pruned of ships not seen
 * recently. A GetWindDir postfix points the wind along the locally controlled ship's heading when
 * tailwind applies. A Ship Awake postfix attaches BoardShipHullInteractable to every ship.
 */
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections.Generic;

using UnityEngine;


namespace BravaVan.TelviNix
{
    // Physics are modified inside CustomFixedUpdate().
    // The important fields are restored in a postfix, so vanilla persistence
    // continues to see the normal values.
    [HarmonyPatch(typeof(Ship), "CustomFixedUpdate", new Type[] { typeof(float) })]
    internal static class ShipCustomFixedUpdatePatch
    {
        // Private ship fields are resolved once by reflection. Each use checks for a null handle,
        // so a field that is not found only skips that adjustment.
        private static readonly FieldInfo NViewField
            = AccessTools.Field(typeof(Ship), "m_nview");

        private static readonly FieldInfo SteerVelocityForceFactorField
            = AccessTools.Field(typeof(Ship), "m_stearVelForceFactor");

        private static readonly FieldInfo SteerForceField
            = AccessTools.Field(typeof(Ship), "m_stearForce");

        private static readonly FieldInfo RudderSpeedField
            = AccessTools.Field(typeof(Ship), "m_rudderSpeed");
        // This holds ramped multipliers that persist between physics steps for each ship instance.
        // GetRampState creates the entries and prunes them.
        private static readonly Dictionary<int, RampState> RampStates = new Dictionary<int, RampState>();
        private static int _lastRampCleanupFrame = 0;

        // Sail and Row hold the current ramped multipliers, where 1 means unmodified. Mode is the
        // speed setting from the previous call.
        private sealed class RampState
        {
            internal string Mode = "Stop";
            internal int LastSeenFrame = 0;
            internal float Sail = 1f;
            internal float Row = 1f;
        }

        // The step size scales with the target's distance from 1, so a ramp from 1 to any target
        // takes the configured seconds. Example: target 2, dt 0.02 and 2 s give a step of 0.01,
        // which reaches 2 after 100 steps. The 0.001 floor keeps the value moving when the target
        // is 1. A null config or a ramp of about zero snaps straight to the target.
        private static float SmoothMultiplier(float current, float target, float dt, ShipConfig cfg)
        {
            float rampSeconds = cfg != null ? ShipSpeedPlugin.GetPropulsionRampSeconds(cfg) : 0f;

            if (rampSeconds <= 0.001f)
                return target;

            float maxStep = Math.Abs(target - 1f) * Math.Max(0f, dt) / rampSeconds;

            if (maxStep < 0.001f)
                maxStep = 0.001f;

            return Mathf.MoveTowards(current, target, maxStep);
        }

        // Sail and Row are forced to 1 while the mode is Stop. They are also forced to 1 on the
        // first call after leaving Stop, so the ramp restarts from the unmodified values.
        private static RampState GetRampState(Ship ship, string mode)
        {
            int id = ship.GetInstanceID();
            if (!RampStates.TryGetValue(id, out RampState state))
            {
                state = new RampState();
                RampStates[id] = state;
            }
            state.LastSeenFrame = Time.frameCount;

            // When leaving Stop, restart from a stopped-ship state instead of
            // carrying the row/sail factors over from the previous mode.
            if (string.Equals(state.Mode, "Stop", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(mode, "Stop", StringComparison.OrdinalIgnoreCase))
            {
                state.Sail = 1f;
                state.Row = 1f;
            }

            // Simple smooth stopping: if the player holds/sets Stop, immediately
            // return to the normal 1.0 factors even if this particular ship
            // instance had been tracked in another mode a frame earlier.
            if (string.Equals(mode, "Stop", StringComparison.OrdinalIgnoreCase))
            {
                state.Sail = 1f;
                state.Row = 1f;
            }

            state.Mode = mode;

            // Cleanup runs at most once per 3600 frames and drops ships not seen for more than
            // 7200 frames. The keys are collected first because removing entries while enumerating
            // a Dictionary throws.
            if (Time.frameCount - _lastRampCleanupFrame > 3600)
            {
                _lastRampCleanupFrame = Time.frameCount;
                List<int> stale = null;
                foreach (KeyValuePair<int, RampState> kvp in RampStates)
                {
                    if (Time.frameCount - kvp.Value.LastSeenFrame > 7200)
                    {
                        if (stale == null)
                            stale = new List<int>();
                        stale.Add(kvp.Key);
                    }
                }
                if (stale != null)
                {
                    foreach (int key in stale)
                        RampStates.Remove(key);
                }
            }

            return state;
        }

        // This prefers the ship's private m_nview field and falls back to GetComponent when
        // reflection fails or the field is empty.
        private static ZNetView GetNView(Ship ship)
        {
            if (ship == null)
                return null;

            if (NViewField != null)
            {
                ZNetView field = NViewField.GetValue(ship) as ZNetView;
                if (field != null)
                    return field;
            }

            return ship.GetComponent<ZNetView>();
        }

        // Harmony passes this from Prefix to Postfix. Modified is set only once the sail and
        // backward values have been saved, and TurningModified only once the steering values have
        // been saved.
        internal sealed class State
        {
            internal bool Modified;
            internal float SailForceFactor;
            internal float BackwardForce;

            internal bool TurningModified;
            internal float SteerVelocityForceFactor;
            internal float SteerForce;
            internal float RudderSpeed;
        }

        // A State is always created, so Postfix never receives null. __0 is the timestep passed to
        // CustomFixedUpdate and drives the ramp. Every early return leaves Modified false.
        static void Prefix(Ship __instance, float __0, out State __state)
        {
            __state = new State();

            if (ShipSpeedPlugin.Enabled == null || !ShipSpeedPlugin.Enabled.Value)
                return;

            ZNetView nview = GetNView(__instance);
            if (__instance == null || nview == null || !nview.IsValid())
                return;

            // Replicates vanilla's ownership gate before wind/row/option processing.
            if (!nview.IsOwner())
                return;

            ShipConfig cfg = ShipSpeedPlugin.GetConfigForShip(__instance);
            if (cfg == null)
                return;

            // The speed setting's enum name is compared case-insensitively. Any name other than
            // Half, Full, Slow or Back, such as Stop, leaves both multipliers at 1.
            string mode = __instance.GetSpeedSetting().ToString();

            int rowers = ShipSpeedPlugin.CountActiveRowers(
                __instance,
                cfg.SeatCount
            );

            // Example: 3 rowers with a per-rower bonus of 0.1 give 1.3.
            float crewMultiplier = 1.0f
                + rowers * ShipSpeedPlugin.GetPerRowerBonus(cfg);

            float sailMultiplier = 1.0f;
            float rowMultiplier = 1.0f;

            bool modifyForce = false;
            bool modifyBackward = false;

            if (string.Equals(mode, "Half", StringComparison.OrdinalIgnoreCase))
            {
                sailMultiplier = ShipSpeedPlugin.GetSailSpeedMultiplier(cfg);

                if (ShipSpeedPlugin.GetRowersAffectSailing(cfg))
                    sailMultiplier *= crewMultiplier;

                modifyForce = true;
            }
            else if (string.Equals(mode, "Full", StringComparison.OrdinalIgnoreCase))
            {
                sailMultiplier = ShipSpeedPlugin.GetSailSpeedMultiplier(cfg);

                if (ShipSpeedPlugin.GetRowersAffectSailing(cfg))
                    sailMultiplier *= crewMultiplier;

                modifyForce = true;
            }
            else if (string.Equals(mode, "Slow", StringComparison.OrdinalIgnoreCase))
            {
                // Rowing always includes the crew bonus, while sailing includes it only when the
                // config says rowers affect sailing.
                rowMultiplier = ShipSpeedPlugin.GetRowSpeedMultiplier(cfg)
                    * crewMultiplier;

                modifyBackward = true;
            }
            else if (string.Equals(mode, "Back", StringComparison.OrdinalIgnoreCase))
            {
                rowMultiplier = ShipSpeedPlugin.GetRowSpeedMultiplier(cfg)
                    * crewMultiplier;

                modifyBackward = true;
            }

            // The ramp state is fetched in every mode. A channel that is not being modified is
            // reset to 1, so re-entering a mode ramps up from unmodified again.
            RampState ramp = GetRampState(__instance, mode);

            if (modifyForce)
            {
                ramp.Sail = SmoothMultiplier(
                    ramp.Sail,
                    sailMultiplier,
                    __0,
                    cfg
                );
                sailMultiplier = ramp.Sail;
            }
            else
            {
                ramp.Sail = 1f;
            }

            if (modifyBackward)
            {
                ramp.Row = SmoothMultiplier(
                    ramp.Row,
                    rowMultiplier,
                    __0,
                    cfg
                );
                rowMultiplier = ramp.Row;
            }
            else
            {
                ramp.Row = 1f;
            }

            float turningMultiplier = ShipSpeedPlugin.GetTurningSpeedMultiplier(cfg);
            // Turning applies in every mode, but only when its multiplier differs from 1 by more
            // than 0.0001.
            bool modifyTurning = Math.Abs(turningMultiplier - 1.0f) > 0.0001f;

            if (!modifyForce && !modifyBackward && !modifyTurning)
                return;

            // Both forces are saved whenever anything changes. Postfix writes both back, and the
            // unmodified one simply gets its own value again.
            __state.SailForceFactor = __instance.m_sailForceFactor;
            __state.BackwardForce = __instance.m_backwardForce;
            __state.Modified = true;

            if (modifyTurning)
            {
                __state.TurningModified = true;

                // Each steering field is saved and scaled only when its handle resolved. The casts
                // assume the fields hold floats.
                if (SteerVelocityForceFactorField != null)
                {
                    __state.SteerVelocityForceFactor =
                        (float)SteerVelocityForceFactorField.GetValue(__instance);

                    SteerVelocityForceFactorField.SetValue(
                        __instance,
                        __state.SteerVelocityForceFactor * turningMultiplier
                    );
                }

                if (SteerForceField != null)
                {
                    __state.SteerForce =
                        (float)SteerForceField.GetValue(__instance);

                    SteerForceField.SetValue(
                        __instance,
                        __state.SteerForce * turningMultiplier
                    );
                }

                if (RudderSpeedField != null)
                {
                    __state.RudderSpeed =
                        (float)RudderSpeedField.GetValue(__instance);

                    RudderSpeedField.SetValue(
                        __instance,
                        __state.RudderSpeed * turningMultiplier
                    );
                }
            }

            // Scaling starts from the saved original, and Postfix restores it after each step, so
            // multipliers do not compound across frames. Example: 0.05 × 1.3 = 0.065 for this step
            // only.
            if (modifyForce)
            {
                __instance.m_sailForceFactor =
                    __state.SailForceFactor
                    * sailMultiplier;
            }

            if (modifyBackward)
            {
                __instance.m_backwardForce =
                    __state.BackwardForce
                    * rowMultiplier;
            }

            ShipSpeedPlugin.Debug(
                "Ship="
                + __instance.gameObject.name
                + " mode="
                + mode
                + " rowers="
                + rowers
                + " crewX="
                + crewMultiplier.ToString("0.00")
                + " sailX="
                + sailMultiplier.ToString("0.00")
                + " rowX="
                + rowMultiplier.ToString("0.00")
                + " turnX="
                + turningMultiplier.ToString("0.00")
            );
        }

        // This restores exactly the values that Prefix saved, and it does nothing when Prefix
        // returned early.
        static void Postfix(Ship __instance, State __state)
        {
            if (__instance == null
                || __state == null
                || !__state.Modified)
            {
                return;
            }

            // Restore the original values after the physics step.
            __instance.m_sailForceFactor = __state.SailForceFactor;
            __instance.m_backwardForce = __state.BackwardForce;

            if (__state.TurningModified)
            {
                if (SteerVelocityForceFactorField != null)
                {
                    SteerVelocityForceFactorField.SetValue(
                        __instance,
                        __state.SteerVelocityForceFactor
                    );
                }

                if (SteerForceField != null)
                {
                    SteerForceField.SetValue(
                        __instance,
                        __state.SteerForce
                    );
                }

                if (RudderSpeedField != null)
                {
                    RudderSpeedField.SetValue(
                        __instance,
                        __state.RudderSpeed
                    );
                }
            }
        }
    }

    // On a sailing ship controlled by the local player, only the local
    // GetWindDir return value is altered to blow along the ship's heading;
    // players on other ships remain untouched.
    [HarmonyPatch(typeof(EnvMan), "GetWindDir")]
    internal static class SailingWindDirectionPatch
    {
        /// <summary>
        /// This private Player method is looked up by reflection and invoked on every GetWindDir
        /// call.
        /// </summary>
        private static readonly MethodInfo GetControlledShipMethod
            = AccessTools.Method(typeof(Player), "GetControlledShip");

        /// <summary>
        /// This returns the ship only when the local player controls one and the plugin says
        /// tailwind applies. Any exception from the reflective call yields null, so the vanilla
        /// wind is kept.
        /// </summary>
        private static Ship GetLocallyControlledSailingShip()
        {
            Player player = Player.m_localPlayer;
            if (player == null || GetControlledShipMethod == null)
                return null;

            Ship ship = null;
            try
            {
                ship = GetControlledShipMethod.Invoke(player, null) as Ship;
            }
            catch
            {
                return null;
            }

            if (ship == null || !ShipSpeedPlugin.ShouldUseTailwind(ship))
                return null;

            return ship;
        }

        /// <summary>
        /// Only the horizontal part of the ship's heading is used. A near-vertical forward vector
        /// leaves the vanilla result unchanged.
        /// </summary>
        private static void Postfix(ref Vector3 __result)
        {
            Ship ship = GetLocallyControlledSailingShip();
            if (ship == null)
                return;

            Vector3 wind = ship.transform.forward;
            wind.y = 0f;
            if (wind.sqrMagnitude <= 0.0001f)
                return;

            __result = wind.normalized;
        }
    }

    // Gives every ship the hull interactable, landing on the deck point of the ship's ladder, or
    // null when it has none.
    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class ShipAwakePatch
    {
        /// <summary>
        /// Each Awake adds one interactable. GetComponentInChildren skips inactive ladders by
        /// default. A null target makes the interactable use its collider-bounds fallback.
        /// </summary>
        private static void Postfix(Ship __instance)
        {
            Ladder ladder = __instance.GetComponentInChildren<Ladder>();
            __instance.gameObject.AddComponent<BoardShipHullInteractable>()
                .Initialize(__instance, ladder != null ? ladder.m_targetPos : null);
        }
    }

}
