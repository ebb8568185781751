// Plays the host's part for the plugin: it builds the scene objects that src/ looks up by name,
// creates the multiplayer client, adds the plugin to a GameObject as BepInEx does, hands it packets
// from other players as the multiplayer server would, and runs the frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BombRushMP.Plugin;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Host
{
    /// <summary>The packet id the plugin registers with the multiplayer client.</summary>
    public const string Channel = "com.example.brcfootball";
    public static readonly Vector3 PitchCenter = new Vector3(-36f, 34f, 57.5f);
    public static readonly Quaternion PitchRotation = Quaternion.Euler(0f, -45f, 0f);

    public static ClientController Client;
    public static BRC_Football Plugin;
    public static GameObject Ball, RedGoal, BlueGoal, KillZone, Player;

    /// <summary>An empty world with the multiplayer client, the pitch and the loaded plugin.</summary>
    public static BRC_Football Load(ushort localId = 1, bool withBall = true)
    {
        Engine.Reset();
        Client = new ClientController(localId);
        BuildScene(withBall);
        Plugin = new GameObject("BepInEx_Manager").AddComponent<BRC_Football>();
        return Plugin;
    }

    /// <summary>Loads the pitch scene and runs until the plugin has set it up (1 s + 2 s).</summary>
    public static void StartMatch()
    {
        SceneManager.LoadScene("Square");
        Engine.Run(3.2f);
    }

    public static void BuildScene(bool withBall)
    {
        Ball = withBall ? Place("Football", Vector3.up) : null;
        Ball?.AddComponent<SphereCollider>();
        Place("BallRespawn", Vector3.zero);
        RedGoal = Trigger("GoalTrigger_Red", new Vector3(0f, 0f, 10f));
        BlueGoal = Trigger("GoalTrigger_Blue", new Vector3(0f, 0f, -6f));
        KillZone = Trigger("KillZone", new Vector3(0f, -20f, 0f));
        Place("ResetUI", new Vector3(6f, 4f, 0f));
        Place("Countdown", new Vector3(6f, 6f, 0f));
        Place("footballedges_north", new Vector3(0f, 0f, 12f)).AddComponent<SphereCollider>();

        Player = Place("Player", new Vector3(2f, 0f, 0f));
        Player.tag = "Player";
        Player.AddComponent<SphereCollider>();
        Player.AddComponent<Rigidbody>();
        Client.Players[Client.LocalID] = new MPPlayer { Player = Player.AddComponent<Reptile.Player>() };

        GameObject cam = Place("Main Camera", new Vector3(0f, 8f, -16f));
        cam.tag = "MainCamera";
        cam.AddComponent<Camera>();
    }

    /// <summary>An object at a point given in the pitch's own frame.</summary>
    private static GameObject Place(string name, Vector3 onPitch)
    {
        var go = new GameObject(name);
        go.transform.position = PitchCenter + PitchRotation * onPitch;
        return go;
    }

    private static GameObject Trigger(string name, Vector3 onPitch)
    {
        GameObject go = Place(name, onPitch);
        go.AddComponent<SphereCollider>().isTrigger = true;
        return go;
    }

    /// <summary>The ball enters a trigger, as the physics engine would report it.</summary>
    public static void Enter(GameObject trigger)
    {
        trigger.SendMessage("OnTriggerEnter", Ball.GetComponent<Collider>());
    }

    // — Packets, laid out as ACNBridge lays them —

    public static byte[] Encode(string name, bool binary, Action<BinaryWriter> payload)
    {
        using (var s = new MemoryStream())
        using (var w = new BinaryWriter(s))
        {
            w.Write((ushort)name.Length);
            w.Write(name.ToCharArray());
            w.Write(binary);
            payload(w);
            return s.ToArray();
        }
    }

    public static void Send(ushort sender, string name, string payload)
    {
        Client.Receive(sender, Channel, Encode(name, false, w => w.Write(payload)));
    }

    public static void SendBinary(ushort sender, string name, byte[] payload)
    {
        Client.Receive(sender, Channel, Encode(name, true, w => { w.Write(payload.Length); w.Write(payload); }));
    }

    private static BinaryReader Open(byte[] data, out string name, out bool binary)
    {
        var r = new BinaryReader(new MemoryStream(data));
        name = new string(r.ReadChars(r.ReadUInt16()));
        binary = r.ReadBoolean();
        return r;
    }

    public static List<string> SentNames()
    {
        return Client.Sent.Select(p => { Open(p.Data, out string name, out _); return name; }).ToList();
    }

    /// <summary>The payloads of the sent packets with that name, in order: strings or byte arrays.</summary>
    public static List<object> Sent(string name)
    {
        var found = new List<object>();
        foreach (var p in Client.Sent)
        {
            BinaryReader r = Open(p.Data, out string n, out bool binary);
            if (n == name) found.Add(binary ? (object)r.ReadBytes(r.ReadInt32()) : r.ReadString());
        }
        return found;
    }

    /// <summary>The text shown under a UI object, such as "ScoreUI" or "GoalUI_GoalTrigger_Red".</summary>
    public static string TextOf(string uiObject)
    {
        return GameObject.Find(uiObject)?.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault()?.text;
    }
}
