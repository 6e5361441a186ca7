// Stand-in for the game's scenes and scene loader: the loader lives on a persistent object,
// swaps scenes a frame after a transition is asked for, and builds each scene's objects; the
// editor scene opens the level at ADOBase.levelPath with its gameplay objects ready to play.
using UnityEngine;

public class SceneLoader : MonoBehaviour
{
    public static SceneLoader instance;
    /// <summary>The async input clock's tick when the game started; the game's log times count from it.</summary>
    public static long BootTick;
    private string _pending;

    public bool isLoading => _pending != null;

    /// <summary>Starts the game: the settings of a fresh start and the persistent loader.</summary>
    public static void Boot()
    {
        AsyncInputManager.isActive = false;
        AsyncInputManager.ClearKeys();
        BootTick = AsyncInputManager.currFrameTick = AsyncInputManager.ClockTicks();
        RDC.auto = false;
        ADOBase.levelPath = "";
        var go = new GameObject("SceneLoader");
        DontDestroyOnLoad(go);
        instance = go.AddComponent<SceneLoader>();
        RDString.Setup();
    }

    /// <summary>The new scene replaces the old one on the next frame, once the wipe has covered it.</summary>
    public void LoadSceneWithTransition(WipeDirection direction, string sceneName) => _pending = sceneName;

    private void Update()
    {
        if (_pending == null) return;
        var scene = _pending;
        _pending = null;
        Engine.UnloadSceneObjects();
        AsyncInputManager.ClearKeys();
        switch (scene)
        {
            case "scnEditor":
                new GameObject("scnEditor").AddComponent<scnEditor>();
                break;
        }
        Debug.Log("[Game] Scene loaded: " + scene);
    }

    /// <summary>Builds the controller, conductor, players and floors of a level.</summary>
    public static void BuildGameplay(string levelPath)
    {
        var level = string.IsNullOrEmpty(levelPath) ? new LevelData() : LevelData.Load(levelPath);
        new GameObject("LevelMaker").AddComponent<scrLevelMaker>().MakeLevel(level);

        var conductorObject = new GameObject("Conductor");
        var conductor = conductorObject.AddComponent<scrConductor>();
        conductor.song = conductorObject.AddComponent<AudioSource>();
        conductor.Setup(level);

        var player = new scrPlayer { currFloor = scrLevelMaker.instance.listFloors[0] };
        new GameObject("PlayerManager").AddComponent<scrPlayerManager>().players.Add(player);
        var controller = new GameObject("Controller").AddComponent<scrController>();
        controller.playerOne = player;
        controller.ChangeState(States.Start);
    }
}

/// <summary>The level editor with the open level.</summary>
public class scnEditor : MonoBehaviour
{
    public static scnEditor instance;

    private void Awake()
    {
        instance = this;
        SceneLoader.BuildGameplay(ADOBase.levelPath);
    }
}
