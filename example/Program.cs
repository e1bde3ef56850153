// Plays the BepInEx loader's and the game's part on the stand-ins in stubs/, and no more: loads the
// plug-in, sets up a room from the arguments, plays one kick and prints what came of it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KickBecomeBones;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

internal static class Program
{
    private const string Usage = "usage: dotnet run --project example -- [--master] [--local NAME] KICKER@x,y,z NAME@x,y,z ...";

    internal static int Main(string[] args)
    {
        bool master = false;
        string localName = null;
        var players = new List<(string name, Vector3 at)>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--master") master = true;
            else if (args[i] == "--local" && i + 1 < args.Length) localName = args[++i];
            else if (TryParsePlayer(args[i], out var player)) players.Add(player);
            else return Fail();
        }
        if (players.Count == 0) return Fail();

        LoadPlugin();
        PhotonNetwork.IsMasterClient = master;
        var room = players.Select(p => AddPlayer(p.name, p.at)).ToList();
        var kicker = room[0];
        SetLocal(localName == null ? room.ElementAtOrDefault(1) : room.Find(c => c.characterName == localName));

        Kick(kicker);
        Knock(kicker);
        for (int frame = 1; frame <= 70; frame++)
        {
            Engine.Frame(0.1f);
            // The 2-second shield is over: the same knocks come once more.
            if (frame == 30) Knock(kicker);
            if (frame == 5 || frame == 55 || frame == 65) PrintScreen(frame / 10f);
        }
        foreach (var c in room)
        {
            var afflictions = c.refs.afflictions.afflictions.Select(a => a.GetType().Name + " " + a.totalTime + " s");
            Console.WriteLine(c.characterName + ": " + (c.data.dead ? "dead" : "alive") + ", " + (c.down ? "down" : "standing")
                + ", pushes " + c.pushes.Count + ", afflictions: " + (afflictions.Any() ? string.Join(", ", afflictions) : "none"));
        }
        return 0;
    }

    private static int Fail()
    {
        Console.WriteLine(Usage);
        return 1;
    }

    private static bool TryParsePlayer(string arg, out (string name, Vector3 at) player)
    {
        player = default;
        var parts = arg.Split('@');
        var xyz = parts.Length == 2 ? parts[1].Split(',') : new string[0];
        var n = new float[3];
        if (parts[0].Length == 0 || xyz.Length != 3) return false;
        for (int i = 0; i < 3; i++)
            if (!float.TryParse(xyz[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])) return false;
        player = (parts[0], new Vector3(n[0], n[1], n[2]));
        return true;
    }

    // As the BepInEx loader does: the plug-in added to a GameObject, whose Awake applies the patches.
    internal static void LoadPlugin()
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    // A player as the game spawns one: Character, CharacterGrabbing and a PhotonView of its player.
    internal static Character AddPlayer(string name, Vector3 at)
    {
        var go = new GameObject(name);
        var c = go.AddComponent<Character>();
        go.AddComponent<CharacterGrabbing>();
        c.characterName = name;
        c.Center = at;
        c.refs.view = go.AddComponent<PhotonView>();
        c.refs.view.Controller = new Player(name);
        c.refs.afflictions = new CharacterAfflictions();
        Character.AllCharacters.Add(c);
        return c;
    }

    internal static void SetLocal(Character c)
    {
        Character.localCharacter = c;
        PhotonNetwork.LocalPlayer = c?.refs.view.Controller;
    }

    internal static PhotonMessageInfo From(Character sender)
    {
        return new PhotonMessageInfo(sender.refs.view.Controller);
    }

    // The kick's two RPCs, arriving from the kicker, the impact at the kicker's own position.
    internal static void Kick(Character kicker)
    {
        var grabbing = kicker.gameObject.GetComponent<CharacterGrabbing>();
        grabbing.RPCA_Kick(From(kicker));
        grabbing.RPCA_KickImpact(kicker.Center, From(kicker));
    }

    // The kick knocks down and pushes every other player within 10 units, as the kicker's client
    // sends it: from that client by Fall and AddForceAtPosition, elsewhere as arriving RPCs.
    internal static void Knock(Character kicker)
    {
        foreach (var c in Character.AllCharacters)
        {
            var push = c.Center - kicker.Center;
            if (c == kicker || push.magnitude >= 10f) continue;
            if (Character.localCharacter == kicker)
            {
                c.Fall(2f, 1f);
                c.AddForceAtPosition(push, kicker.Center, 10f);
            }
            else
            {
                c.RPCA_Fall(2f, 1f, From(kicker));
                c.RPCA_AddForceAtPosition(push, kicker.Center, 10f, From(kicker));
            }
        }
    }

    private static void PrintScreen(float at)
    {
        Console.WriteLine(FormattableString.Invariant($"screen at {at:0.0} s:") + (GUI.labels.Count == 0 ? " nothing" : ""));
        foreach (var label in GUI.labels)
            Console.WriteLine(FormattableString.Invariant($"  {label.text} (alpha {label.color.a:0.00})"));
    }
}
