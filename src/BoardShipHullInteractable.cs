/*
 * Adds a hover prompt and use action to a ship that, while the plugin's Enabled and
 * BoardShipAnywhere settings are both on, moves the using player onto the deck. Initialize must
 * run first to supply the ship and an optional landing transform. Interact computes the target
 * with GetBoardPoint. GetBoardPoint takes the landing position, or the top of the ship's collider
 * bounds from FallbackDeckPoint when there is no landing. It then shifts that point horizontally
 * toward the ship's origin and lifts it slightly.
 */
using UnityEngine;

namespace BravaVan.TelviNix
{
    internal sealed class BoardShipHullInteractable
        : MonoBehaviour, Hoverable, Interactable
    {
        private Ship _ship;
        private Transform _landing;

        internal void Initialize(Ship ship, Transform landing)
        {
            _ship = ship;
            _landing = landing;
        }

        public string GetHoverText()
        {
            if (!IsEnabled())
                return string.Empty;

            const string text = "[<color=yellow><b>$KEY_Use</b></color>] Board ship";
            return Localization.instance != null
                ? Localization.instance.Localize(text)
                : text;
        }

        public string GetHoverName()
        {
            return IsEnabled() ? "Ship" : string.Empty;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// A held use is rejected, so boarding happens once per press, and only for a Player.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsEnabled())
                return false;

            Player player = user as Player;
            if (player == null || _ship == null)
                return false;

            Vector3 point = GetBoardPoint();
            try
            {
                // Zeroing the rigidbody's motion and setting its position alongside the transform
                // keeps the physics body from carrying the old velocity or snapping back on the
                // next step.
                Rigidbody body = player.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.linearVelocity = Vector3.zero;
                    body.angularVelocity = Vector3.zero;
                    body.position = point;
                }

                player.transform.position = point;
                return true;
            }
            catch (System.Exception exc)
            {
                ShipSpeedPlugin.Debug(
                    "BoardShipAnywhere interaction failed: "
                    + exc.Message);
                return false;
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Every config entry is null-checked, so the prompt stays empty until the plugin's
        /// settings exist.
        /// </summary>
        private bool IsEnabled()
        {
            return _ship != null
                && ShipSpeedPlugin.Enabled != null
                && ShipSpeedPlugin.Enabled.Value
                && ShipSpeedPlugin.BoardShipAnywhere != null
                && ShipSpeedPlugin.BoardShipAnywhere.Value;
        }

        /// <summary>
        /// The horizontal direction runs from the deck point toward the ship's origin. If the deck
        /// point lies within 0.1 units horizontally of the origin, it falls back to the ship's
        /// left. Example: deck (2,3,0) and ship at the origin give direction (-1,0,0) and a result
        /// of (1.25,3.45,0).
        /// </summary>
        private Vector3 GetBoardPoint()
        {
            Vector3 deck = _landing != null
                ? _landing.position
                : FallbackDeckPoint();

            Vector3 outward = _ship.transform.position - deck;
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
                outward = -_ship.transform.right;
            outward.Normalize();

            return deck + outward * 0.75f + Vector3.up * 0.45f;
        }

        /// <summary>
        /// Inactive children are included, and trigger colliders are skipped. The first solid
        /// collider seeds the bounds, so the ship origin is not pulled in. With no solid collider,
        /// the result is 1.5 units above the origin.
        /// </summary>
        private Vector3 FallbackDeckPoint()
        {
            Collider[] colliders = _ship.GetComponentsInChildren<Collider>(true);
            bool found = false;
            Bounds bounds = new Bounds(_ship.transform.position, Vector3.zero);

            if (colliders != null)
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    Collider collider = colliders[i];
                    if (collider == null || collider.isTrigger)
                        continue;

                    if (!found)
                    {
                        bounds = collider.bounds;
                        found = true;
                    }
                    else
                    {
                        bounds.Encapsulate(collider.bounds);
                    }
                }
            }

            if (!found)
                return _ship.transform.position + Vector3.up * 1.5f;

            return new Vector3(
                bounds.center.x,
                bounds.max.y + 0.10f,
                bounds.center.z);
        }
    }
}
