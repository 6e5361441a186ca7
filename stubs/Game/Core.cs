// Stand-in for the game's global state and services: ADOBase's accessors, GCS, RDC, RDString,
// Persistence, the controller's States, the difficulty and its hit margin (scrMisc), and the
// scene loader that builds the editor and game scenes.
using System;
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

    /// <summary>The .adofai file of the level open in the editor; empty when it was never saved.</summary>
    public static string levelPath = "";
}

/// <summary>Settings carried across scene loads.</summary>
public static class GCS
{
    public static Difficulty difficulty = Difficulty.Normal;
    public static int checkpointNum;
    public static string[] customLevelPaths;
}

/// <summary>Debug switches; auto plays every floor on its beat.</summary>
public static class RDC
{
    public static bool auto;
}

public static class Persistence
{
    public static SystemLanguage language = SystemLanguage.English;
}

public static class RDString
{
    public static SystemLanguage language { get; set; } = SystemLanguage.English;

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
