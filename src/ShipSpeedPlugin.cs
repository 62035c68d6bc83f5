/*
 * Awake binds three general switches and one ShipConfig per known prefab into a static dictionary,
 * then patches the assembly. After that, GetConfigForShip maps a live ship to its section by its
 * object name. The getters, CountActiveRowers and ShouldUseTailwind read the entries and the
 * ship's live state on every call, so settings changed at runtime, as the tests change them, apply
 * at once. Before Awake all of these static members are null.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace BravaVan.TelviNix
{
    // The settings of one ship type, bound in a config section named by its prefab.
    internal sealed class ShipConfig
    {
        // The most seated rowers that count on this ship type.
        internal int SeatCount;
        internal ConfigEntry<float> SailSpeedMultiplier;
        internal ConfigEntry<float> RowSpeedMultiplier;
        internal ConfigEntry<float> TurningSpeedMultiplier;
        /// <summary>
        /// The tests expect each counted rower to add this to a crew factor that multiplies the
        /// others: two rowers at 0.05 give 1.1, and a sail multiplier of 1.5 becomes 1.65.
        /// </summary>
        internal ConfigEntry<float> PerRowerBonus;
        internal ConfigEntry<bool> RowersAffectSailing;
        /// <summary>
        /// The tests expect a Karve in Full, at 1.5 over 2 s, to push 1.005 times vanilla on the
        /// first 0.02 s step and the full 1.5 once 2 s have passed; a stop or a change of mode
        /// starts the ramp again.
        /// </summary>
        internal ConfigEntry<float> PropulsionRampSeconds;
        internal ConfigEntry<bool> Tailwind;
    }

    // The loader starts the mod here: Awake binds the config and applies every Harmony patch.
    [BepInPlugin(GUID, "TelviNix", "1.0.0")]
    internal sealed class ShipSpeedPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance and, through BepInEx, the plugin's config file.
        /// </summary>
        internal const string GUID = "BravaVan.TelviNix";

        /// <summary>
        /// The tests expect Enabled off to leave every ship vanilla and to empty the hull's hover
        /// text.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> BoardShipAnywhere;
        internal static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// Keyed by prefab name without "(Clone)"; filled only in Awake.
        /// </summary>
        private static readonly Dictionary<string, ShipConfig> ShipConfigs = new Dictionary<string, ShipConfig>();
        /// <summary>
        /// Debug is static and has no plugin of its own, but Logger belongs to an instance.
        /// </summary>
        private static ShipSpeedPlugin _instance;

        private void Awake()
        {
            _instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Turns every change of this mod on or off.");
            BoardShipAnywhere = Config.Bind("General", "BoardShipAnywhere", true, "Board a ship by using its hull.");
            DebugLogging = Config.Bind("General", "DebugLogging", false, "Logs each modified physics step.");

            // The seat count caps the rowers counted per type; with the Raft's 0, rowers never add
            // a bonus.
            BindShip("Raft", 0);
            BindShip("Karve", 2);
            BindShip("VikingShip", 6);
            BindShip("VikingShip_Ashlands", 8);

            // Patching comes after the config is bound, so every entry the patches may read
            // already exists.
            new Harmony(GUID).PatchAll(typeof(ShipSpeedPlugin).Assembly);
        }

        /// <summary>
        /// Bind gives the value from the prefab's section of the config file if it has one,
        /// otherwise the default; a second call for the same prefab replaces the dictionary entry.
        /// </summary>
        private void BindShip(string prefab, int seatCount)
        {
            ShipConfigs[prefab] = new ShipConfig
            {
                SeatCount = seatCount,
                SailSpeedMultiplier = Config.Bind(prefab, "SailSpeedMultiplier", 1.5f, "Sail force multiplier in Half and Full."),
                RowSpeedMultiplier = Config.Bind(prefab, "RowSpeedMultiplier", 1.5f, "Row force multiplier in Slow and Back."),
                TurningSpeedMultiplier = Config.Bind(prefab, "TurningSpeedMultiplier", 1.0f, "Steering force multiplier."),
                PerRowerBonus = Config.Bind(prefab, "PerRowerBonus", 0.05f, "Added to the multipliers per seated rower."),
                RowersAffectSailing = Config.Bind(prefab, "RowersAffectSailing", true, "Whether the rower bonus also applies to sailing."),
                PropulsionRampSeconds = Config.Bind(prefab, "PropulsionRampSeconds", 2.0f, "Seconds to ramp a multiplier in."),
                Tailwind = Config.Bind(prefab, "Tailwind", false, "Wind along the heading for the player who steers.")
            };
        }

        // The config of the ship's prefab, null for a ship of another name, which stays vanilla.
        internal static ShipConfig GetConfigForShip(Ship ship)
        {
            // "Karve(Clone)" becomes "Karve"; the lookup is case-sensitive, and a name such as
            // "Longship(Clone)" gives null.
            string prefab = ship.gameObject.name.Replace("(Clone)", "").Trim();
            return ShipConfigs.TryGetValue(prefab, out ShipConfig cfg) ? cfg : null;
        }

        /// <summary>
        /// These getters read .Value on every call rather than caching it.
        /// </summary>
        internal static float GetSailSpeedMultiplier(ShipConfig cfg)
        {
            return cfg.SailSpeedMultiplier.Value;
        }

        internal static float GetRowSpeedMultiplier(ShipConfig cfg)
        {
            return cfg.RowSpeedMultiplier.Value;
        }

        internal static float GetTurningSpeedMultiplier(ShipConfig cfg)
        {
            return cfg.TurningSpeedMultiplier.Value;
        }

        internal static float GetPerRowerBonus(ShipConfig cfg)
        {
            return cfg.PerRowerBonus.Value;
        }

        internal static bool GetRowersAffectSailing(ShipConfig cfg)
        {
            return cfg.RowersAffectSailing.Value;
        }

        internal static float GetPropulsionRampSeconds(ShipConfig cfg)
        {
            return cfg.PropulsionRampSeconds.Value;
        }

        // Players aboard who sit and don't steer this ship, never more than seatCount.
        internal static int CountActiveRowers(Ship ship, int seatCount)
        {
            int rowers = 0;
            foreach (Player player in ship.m_players)
            {
                // A seated player at this ship's helm is not counted: one standing, one seated
                // steering and one seated player give 1.
                if (player.IsAttached() && player.GetControlledShip() != ship)
                    rowers++;
            }
            // Three seated rowers on a Karve count as 2, and a seat count of 0 gives 0.
            return Math.Min(rowers, seatCount);
        }

        // True while the mod is on, the ship's type has Tailwind on and the ship sails (Half or Full).
        internal static bool ShouldUseTailwind(Ship ship)
        {
            ShipConfig cfg = GetConfigForShip(ship);
            Ship.Speed speed = ship.GetSpeedSetting();
            // Enabled is read without a null check, so Awake must have run.
            return Enabled.Value
                && cfg != null
                && cfg.Tailwind.Value
                && (speed == Ship.Speed.Half || speed == Ship.Speed.Full);
        }

        /// <summary>
        /// Logs nothing before Awake has bound DebugLogging, or while it is off.
        /// </summary>
        internal static void Debug(string message)
        {
            if (DebugLogging != null && DebugLogging.Value)
                _instance.Logger.LogInfo(message);
        }
    }
}
