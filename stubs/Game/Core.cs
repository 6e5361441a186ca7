// Stand-in for the game's global state and services: ADOBase's accessors, GCS, RDC, RDString,
// Persistence, the controller's States, the difficulty and its hit margin (scrMisc), and the
// editor's string helper.
using System;
using TMPro;
using UnityEngine;

public enum States { None, Start, Countdown, PlayerControl, Fail, Fail2, Won, Done }

public enum Difficulty { Lenient, Normal, Strict }

public enum WipeDirection { Left, Right, Up, Down }

/// <summary>Accessors for the objects of the open scene and the open level.</summary>
public static class ADOBase
{
    public static scrController controller => scrController.instance;
    public static scrConductor conductor => scrConductor.instance;
    public static scrPlayerManager playerManager => scrPlayerManager.instance;
    public static scrLevelMaker lm => scrLevelMaker.instance;
    public static SceneLoader loader => SceneLoader.instance;

    /// <summary>The .adofai file of the open level; empty when the editor's level was never saved.</summary>
    public static string levelPath = "";
    /// <summary>Levels shipped with the game or its bundles; the stand-in opens custom files only.</summary>
    public static bool isInternalLevel => false;
    public static bool isBundleLevel => false;
}

/// <summary>Settings carried across scene loads.</summary>
public static class GCS
{
    public static Difficulty difficulty = Difficulty.Normal;
    public static int checkpointNum;
    public static string[] customLevelPaths;
    public static string customLevelId;
    public static int customLevelIndex;
    public static float nextSpeedRun = 1f;
}

/// <summary>Debug switches: auto plays every floor on its beat, debug shows the debug text.</summary>
public static class RDC
{
    public static bool auto;
    public static bool debug;
}

public enum SkipIntroBehavior { Normal, Skip }

public static class Persistence
{
    public static SystemLanguage language = SystemLanguage.English;
    /// <summary>Normal plays the countdown ticks before the song; Skip leaves them out.</summary>
    public static SkipIntroBehavior skipIntroBehavior { get; set; } = SkipIntroBehavior.Normal;

    /// <summary>The player's planet colour: red for the fire planet, otherwise the ice planet's blue.</summary>
    public static PlanetColor GetPlayerColor(bool red) => new(red ? Color.red : Color.blue);
}

public static class RDEditorUtils
{
    public static bool IsNullOrEmpty(string s) => string.IsNullOrEmpty(s);
}

/// <summary>The fonts the game's texts use.</summary>
public class FontData
{
    public TMP_FontAsset fontTMP = TMP_FontAsset.CreateFontAsset("Game Font");
}

public static class RDString
{
    public static SystemLanguage language { get; set; } = SystemLanguage.English;
    public static FontData fontData = new();

    /// <summary>Reads the saved language.</summary>
    public static void Setup() => language = Persistence.language;

    /// <summary>Switches the game's texts to a language and remembers it.</summary>
    public static void ChangeLanguage(SystemLanguage language)
    {
        RDString.language = language;
        Persistence.language = language;
        Debug.Log("[Game] Language " + language);
    }
}

public struct AngleBoundary
{
    public double Counted;
}

public static class scrMisc
{
    /// <summary>
    /// The planet angle, in degrees, that a counted hit may be early or late by: the difficulty's
    /// timing window (91, 65 or 40 ms) turned into rotation at the bpm and pitch (180 degrees a
    /// beat), scaled by the margin and capped at 90 degrees.
    /// </summary>
    public static AngleBoundary GetAdjustedAngleBoundaryInDeg(Difficulty difficulty, float bpm, float pitch, float marginScale)
    {
        double windowMs = difficulty switch { Difficulty.Lenient => 91, Difficulty.Strict => 40, _ => 65 };
        double degrees = windowMs / 1000.0 * bpm / 60.0 * pitch * 180.0 * marginScale;
        return new AngleBoundary { Counted = Math.Min(degrees, 90.0) };
    }
}
