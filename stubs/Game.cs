// Plain stand-in for the game's own types, in the global namespace as in the game: only the members
// that the mod and the example's host part call, so that the mod's code runs. It is not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // False when another client owns the object; the host sets it.
    public bool m_owner = true;

    public bool IsValid()
    {
        return true;
    }

    public bool IsOwner()
    {
        return m_owner;
    }
}

public class EnvMan
{
    public static EnvMan instance;

    // The game's wind, set by the host.
    public Vector3 m_windDir;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetWindDir()
    {
        return m_windDir;
    }
}

public class Localization
{
    public static Localization instance;

    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    // Replaces each $word it knows and leaves the rest.
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)",
            match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

public class Character : MonoBehaviour
{
    // True while the character sits.
    public bool m_attached;

    public bool IsAttached()
    {
        return m_attached;
    }
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    // The ship this player steers, null when none.
    public Ship m_controlledShip;

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }
}

public class Ladder : MonoBehaviour
{
    // Where a climbing player is put: the deck.
    public Transform m_targetPos;
}

public class ItemDrop
{
    public class ItemData
    {
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    public float m_sailForceFactor = 1f;
    public float m_backwardForce = 0.5f;

    // Set by the host: the speed setting, the rudder (-1 to 1) and the players aboard.
    public Speed m_speed;
    public float m_rudder;
    public readonly List<Player> m_players = new List<Player>();

    private float m_stearForce = 1f;
    private float m_stearVelForceFactor = 0.5f;
    private float m_rudderSpeed = 0.5f;
    private ZNetView m_nview;
    private Rigidbody m_body;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public Speed GetSpeedSetting()
    {
        return m_speed;
    }

    // Plain physics, not the game's: the sail pushes along the heading as far as the wind blows
    // along it (Half: half of Full), the oars push forward in Slow and backward in Back, and the
    // turn rate follows the rudder and the steering fields.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        Vector3 forward = transform.forward;
        float wind = Math.Max(0f, Vector3.Dot(EnvMan.instance.GetWindDir(), forward));
        if (m_speed == Speed.Half || m_speed == Speed.Full)
            m_body.linearVelocity += forward * (m_sailForceFactor * wind * (m_speed == Speed.Half ? 0.5f : 1f) * dt);
        else if (m_speed == Speed.Slow || m_speed == Speed.Back)
            m_body.linearVelocity += forward * (m_backwardForce * (m_speed == Speed.Back ? -1f : 1f) * dt);
        m_body.angularVelocity = Vector3.up * (m_rudder * m_stearForce * m_stearVelForceFactor * m_rudderSpeed);
    }
}
