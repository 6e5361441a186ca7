// Stand-in for the game's level data and level maker: reads a level file (JSON: floors from
// angleData, the song and timing from settings, holds from Hold actions) and builds its floors.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>Level settings read by name, such as "bgVideo" or "loopVideo".</summary>
public class LevelSettings
{
    private readonly JObject _settings;

    public LevelSettings(JObject settings) { _settings = settings ?? new JObject(); }

    public string GetString(string key) => _settings[key]?.Type == JTokenType.String ? (string)_settings[key] : "";
    public bool GetBool(string key) => _settings[key]?.Type == JTokenType.Boolean && (bool)_settings[key];
    public double GetDouble(string key, double fallback) =>
        _settings[key]?.Type is JTokenType.Float or JTokenType.Integer ? (double)_settings[key] : fallback;
}

public class LevelData
{
    public List<double> angleData = new() { 0 };
    public Dictionary<int, int> holds = new();
    public LevelSettings miscSettings = new(null);
    public string songFilename = "";
    /// <summary>The song file next to the level, or null when the level names none.</summary>
    public string songPath;
    public Color backgroundColor = Color.black;
    /// <summary>The image of each decoration, relative to the level's folder.</summary>
    public List<string> decorations = new();
    public double bpm = 100;
    public double offset;
    public double pitch = 100;
    public double volume = 100;
    public int countdownTicks = 4;

    public static LevelData Load(string path)
    {
        var json = JObject.Parse(File.ReadAllText(path));
        var data = new LevelData();
        if (json["angleData"] is JArray angles)
        {
            data.angleData = new List<double>();
            foreach (var a in angles) data.angleData.Add((double)a);
        }
        data.miscSettings = new LevelSettings(json["settings"] as JObject);
        var s = data.miscSettings;
        data.songFilename = s.GetString("songFilename");
        if (data.songFilename.Length > 0) data.songPath = Path.Combine(Path.GetDirectoryName(path) ?? "", data.songFilename);
        if (uint.TryParse(s.GetString("backgroundColor"), System.Globalization.NumberStyles.HexNumber, null, out var rgb))
            data.backgroundColor = new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        if (json["decorations"] is JArray decorations)
            foreach (var d in decorations) data.decorations.Add((string)d["decorationImage"] ?? "");
        data.bpm = s.GetDouble("bpm", 100);
        data.offset = s.GetDouble("offset", 0);
        data.pitch = s.GetDouble("pitch", 100);
        data.volume = s.GetDouble("volume", 100);
        data.countdownTicks = (int)s.GetDouble("countdownTicks", 4);
        if (json["actions"] is JArray actions)
            foreach (var a in actions)
                if ((string)a["eventType"] == "Hold")
                    data.holds[(int)a["floor"]] = (int?)a["duration"] ?? 0;
        return data;
    }
}

/// <summary>Builds the floors of the open level and keeps them in order.</summary>
public class scrLevelMaker : MonoBehaviour
{
    public static scrLevelMaker instance;
    public List<scrFloor> listFloors = new();
    /// <summary>Keeps the difficulty selector hidden.</summary>
    public bool hideDifficultyUI;
    public LevelData levelData = new();

    private void Awake() => instance = this;

    /// <summary>
    /// One floor per entry of angleData plus the start floor. A floor's angleLength is the turn to
    /// the next floor (180 degrees, one beat, on a straight path), plus two half turns for each
    /// rotation of a hold on it.
    /// </summary>
    public void MakeLevel(LevelData data)
    {
        levelData = data;
        double beat = 0;
        int count = data.angleData.Count + 1;
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Floor " + i);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(i, 0);
            var floor = go.AddComponent<scrFloor>();
            floor.seqID = i;
            floor.holdLength = data.holds.TryGetValue(i, out var hold) ? hold : -1;
            if (floor.holdLength >= 0)
            {
                floor.holdRenderer = Make.Child<scrHoldRenderer>(go.transform, "HoldRenderer");
                floor.holdRenderer.m_meshRenderer = floor.holdRenderer.gameObject.AddComponent<MeshRenderer>();
            }
            double prev = i == 0 ? 0 : data.angleData[i - 1];
            double next = i < data.angleData.Count ? data.angleData[i] : prev;
            double turn = ((180 + prev - next) % 360 + 360) % 360;
            if (turn <= 0) turn = 360;
            floor.angleLength = turn * Math.PI / 180 + (floor.holdLength >= 0 ? 2 * Math.PI * floor.holdLength : 0);
            floor.entryBeat = beat;
            beat += floor.angleLength / Math.PI;
            if (i > 0) listFloors[i - 1].nextfloor = floor;
            listFloors.Add(floor);
        }
        listFloors[^1].SpawnPortalParticles();
    }
}

public class scrFloor : MonoBehaviour
{
    public int seqID;
    /// <summary>-1 on a plain floor; the number of extra rotations on a hold floor.</summary>
    public int holdLength = -1;
    /// <summary>How much of the hold is done, from 0 to 1.</summary>
    public float holdCompletion;
    /// <summary>The planet's turn on this floor before the next one, in radians.</summary>
    public double angleLength;
    /// <summary>The beat, counted from the first floor, at which the planet lands on this floor.</summary>
    public double entryBeat;
    public float marginScale = 1f;
    public scrFloor nextfloor;
    public FloorRenderer floorRenderer;
    public SpriteRenderer legacyFloorSpriteRenderer, iconsprite, outlineSprite, topGlow, bottomGlow;
    public LineRenderer multiplanetLine;
    public scrHoldRenderer holdRenderer;
    public List<PlanetRenderer> dummyPlanets = new();

    private void Awake()
    {
        floorRenderer = gameObject.AddComponent<FloorRenderer>();
        floorRenderer.renderer = gameObject.AddComponent<SpriteRenderer>();
        legacyFloorSpriteRenderer = Make.Child<SpriteRenderer>(transform, "LegacySprite");
        iconsprite = Make.Child<SpriteRenderer>(transform, "Icon");
        outlineSprite = Make.Child<SpriteRenderer>(transform, "Outline");
        topGlow = Make.Child<SpriteRenderer>(transform, "TopGlow");
        bottomGlow = Make.Child<SpriteRenderer>(transform, "BottomGlow");
        multiplanetLine = Make.Child<LineRenderer>(transform, "MultiplanetLine");
    }

    /// <summary>A floor starts culled until the camera shows it; the level's first floors are in view.</summary>
    private void Start() => enabled = seqID < 16;

    /// <summary>The camera no longer sees the floor, so it stops updating.</summary>
    public void OnBecameInvisible() => enabled = false;

    /// <summary>Makes the portal's particles at this floor.</summary>
    internal void SpawnPortalParticles()
    {
        var portal = Make.Child<scrPortalParticles>(transform, "PortalParticles");
        Make.Child<ParticleSystem>(portal.transform, "Glow").gameObject.AddComponent<ParticleSystemRenderer>();
    }
}
