/*
 * StartHost must come first: the plugin's config entries are static and stay null until its Awake
 * runs, and every later lookup reads them. BuildShip and AddPlayer assemble a ship and its people,
 * and Step drives the ship's fixed update. The tests reuse these helpers, so changing a shape or a
 * number here moves their expected values.
 */
using System;
using BravaVan.TelviNix;
using UnityEngine;

// Plays the host's part: sets up the game's world, starts the plugin the way the loader does,
// then sails one ship for 10 s and boards a player from the water.
internal static class Program
{
    // A wind from the side and a little astern of a ship heading +z.
    internal static readonly Vector3 Wind = new Vector3(0.8f, 0f, 0.6f);

    /// <summary>
    /// AddComponent runs the plugin's Awake at once, so its config is bound and its patches applied
    /// by the time this returns.
    /// </summary>
    internal static void StartHost()
    {
        EnvMan.instance = new EnvMan { m_windDir = Wind };
        Localization.instance = new Localization();
        // Supplies the E that the boarding tests expect in the hull's hover text.
        Localization.instance.m_words["KEY_Use"] = "E";
        new GameObject("BepInEx_Manager").AddComponent<ShipSpeedPlugin>();
    }

    // A ship as its prefab makes it: a hull, a trigger and a ladder up to the deck.
    internal static Ship BuildShip(string prefab)
    {
        // GetConfigForShip strips "(Clone)" from this name to find the prefab's section; a prefab
        // with no section gets no config.
        GameObject ship = new GameObject(prefab + "(Clone)");
        ship.AddComponent<ZNetView>();
        ship.AddComponent<Rigidbody>();
        // Solid hull bounds run from (-1.5, 0, -4) to (1.5, 1, 4).
        ship.AddComponent<Collider>().bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(3f, 1f, 8f));
        Collider trigger = ship.AddComponent<Collider>();
        // A trigger is left out of the solid bounds that the boarding tests measure.
        trigger.isTrigger = true;
        trigger.bounds = new Bounds(Vector3.zero, new Vector3(10f, 10f, 20f));
        GameObject ladder = new GameObject("ladder");
        ladder.transform.SetParent(ship.transform);
        Transform deck = new GameObject("deck").transform;
        // The boarding tests trace the boarding point from this deck point.
        deck.position = new Vector3(1f, 1.2f, -2f);
        ladder.AddComponent<Ladder>().m_targetPos = deck;
        // Added last, so its Awake, which runs at once, finds the other components already in
        // place.
        return ship.AddComponent<Ship>();
    }

    /// <summary>
    /// A null ship gives a player in no ship's list, such as a swimmer; seated players are the ones
    /// CountActiveRowers can count.
    /// </summary>
    internal static Player AddPlayer(Ship ship, bool seated)
    {
        GameObject body = new GameObject("Player");
        body.AddComponent<Rigidbody>();
        Player player = body.AddComponent<Player>();
        player.m_attached = seated;
        if (ship != null)
            ship.m_players.Add(player);
        return player;
    }

    /// <summary>
    /// Each step is 0.02 s, so 50 steps make a second and 500 make the 10 s that Main reports.
    /// </summary>
    internal static void Step(Ship ship, int steps)
    {
        for (int i = 0; i < steps; i++)
        {
            Time.frameCount++;
            ship.CustomFixedUpdate(0.02f);
        }
    }

    private static int Main(string[] args)
    {
        // Enum.TryParse also accepts numbers, so IsDefined turns away values such as 7 that name
        // no speed; names match in any case.
        if (args.Length < 3 || !Enum.TryParse(args[1], true, out Ship.Speed speed)
            || !Enum.IsDefined(speed) || !int.TryParse(args[2], out int rowers))
        {
            Console.WriteLine("usage: example SHIP SPEED ROWERS (SPEED: Stop, Back, Slow, Half, Full)");
            return 1;
        }

        StartHost();
        Ship ship = BuildShip(args[0]);
        // The local player steers but doesn't sit, so it is no rower, and its ship is the one
        // whose heading Tailwind follows.
        Player.m_localPlayer = AddPlayer(ship, false);
        Player.m_localPlayer.m_controlledShip = ship;
        for (int i = 0; i < rowers; i++)
            AddPlayer(ship, true);
        ship.m_speed = speed;
        ship.m_rudder = 1f;
        Step(ship, 500);

        Rigidbody body = ship.GetComponent<Rigidbody>();
        Console.WriteLine($"{args[0]} {speed} with {rowers} rowers after 10 s: speed {body.linearVelocity.magnitude:0.00} m/s, turn rate {body.angularVelocity.y:0.00} rad/s");
        Console.WriteLine("wind while steering: " + EnvMan.instance.GetWindDir());

        BoardShipHullInteractable hull = ship.GetComponent<BoardShipHullInteractable>();
        Console.WriteLine("hull hover text: " + hull.GetHoverText() + ", name: " + hull.GetHoverName());
        Player swimmer = AddPlayer(null, false);
        swimmer.transform.position = new Vector3(6f, -1f, 0f);
        Console.WriteLine("player in the water at " + swimmer.transform.position);
        // A true second argument, a held use, would board nobody, as the tests show.
        bool boarded = hull.Interact(swimmer, false, false);
        Console.WriteLine("after using the hull (" + boarded + "): " + swimmer.transform.position);
        return 0;
    }
}
