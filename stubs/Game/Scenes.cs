// Stand-in for the game's scenes and scene loader: the loader lives on a persistent object with the
// audio manager, swaps scenes a frame after a transition is asked for, and builds each scene's
// objects. The editor scene opens the level at ADOBase.levelPath with its gameplay objects ready to
// play and an Exit button; the game scene loads the custom level at GCS.customLevelPaths[0] with
// its camera, UI and background video player; the menu scene is empty.
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public class SceneLoader : MonoBehaviour
{
    public static SceneLoader instance;
    /// <summary>The async input clock's tick when the game started; the game's log times count from it.</summary>
    public static long BootTick;
    private string _pending;

    public bool isLoading => _pending != null;

    /// <summary>Starts the game: the settings of a fresh start, the persistent loader and audio manager.</summary>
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
        go.AddComponent<AudioManager>();
        Resources.Register("LevelEditor/LevelEvents/MoveCamera", Sprite.Create(new Texture2D(24, 24), new Rect(0, 0, 24, 24), Vector2.zero));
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
        AudioManager.Instance.ClearExternalClips();
        switch (scene)
        {
            case "scnEditor":
                new GameObject("scnEditor").AddComponent<scnEditor>();
                break;
            case "scnGame":
                new GameObject("scnGame").AddComponent<scnGame>();
                break;
        }
        Debug.Log("[Game] Scene loaded: " + scene);
    }

    /// <summary>Builds the controller, conductor, players and floors of a level.</summary>
    public static void BuildGameplay(LevelData level)
    {
        new GameObject("LevelMaker").AddComponent<scrLevelMaker>().MakeLevel(level);

        var conductorObject = new GameObject("Conductor");
        var conductor = conductorObject.AddComponent<scrConductor>();
        conductor.song = conductorObject.AddComponent<AudioSource>();
        conductor.Setup(level);
        if (level.songPath != null)
            conductor.song.clip = AudioManager.Instance.FindOrLoadAudioClipExternal(level.songPath, true, 1f, true);

        var player = new scrPlayer { currFloor = scrLevelMaker.instance.listFloors[0] };
        player.planetarySystem.Init();
        new GameObject("PlayerManager").AddComponent<scrPlayerManager>().players.Add(player);
        var controller = new GameObject("Controller").AddComponent<scrController>();
        controller.playerOne = player;
        controller.ChangeState(States.Start);
    }
}

/// <summary>The level editor with the open level and its button bar.</summary>
public class scnEditor : MonoBehaviour
{
    public static scnEditor instance;
    public Button buttonExit;
    /// <summary>Edits not yet saved to the level file.</summary>
    public bool unsavedChanges;

    private void Awake()
    {
        instance = this;
        SceneLoader.BuildGameplay(string.IsNullOrEmpty(ADOBase.levelPath) ? new LevelData() : LevelData.Load(ADOBase.levelPath));
        var bar = new GameObject("ButtonBar", typeof(RectTransform));
        bar.transform.SetParent(transform, false);
        bar.AddComponent<Canvas>();
        buttonExit = Make.Child<Button>(bar.transform, "buttonExit");
        buttonExit.gameObject.AddComponent<Image>();
        Make.Child<Image>(buttonExit.transform, "Icon");
        buttonExit.onClick.AddListener(TryQuitToMenu);
    }

    public void Start() => Application.wantsToQuit += TryApplicationQuit;

    private void OnDestroy() => Application.wantsToQuit -= TryApplicationQuit;

    /// <summary>The game may quit only when nothing is left unsaved.</summary>
    private bool TryApplicationQuit() => !unsavedChanges;

    /// <summary>Goes on at once when everything is saved; otherwise the edits are saved first.</summary>
    public void CheckUnsavedChanges(Action onContinue, bool isQuitting)
    {
        if (unsavedChanges) Debug.Log("[Game] Level saved");
        unsavedChanges = false;
        onContinue();
    }

    public void TryQuitToMenu() => CheckUnsavedChanges(() => ADOBase.loader.LoadSceneWithTransition(WipeDirection.Left, "scnLevelSelect"), false);
}

/// <summary>
/// The game scene: loads the custom level, builds its objects on the next frame and plays it,
/// with a camera, the level UI and a background video player.
/// </summary>
public class scnGame : MonoBehaviour
{
    public static scnGame instance;
    public bool isLoading = true;
    public LevelData levelData;
    public VideoPlayer videoBG;

    private void Awake()
    {
        instance = this;
        ADOBase.levelPath = GCS.customLevelPaths[0];
        levelData = LevelData.Load(ADOBase.levelPath);
    }

    private void Start()
    {
        SceneLoader.BuildGameplay(levelData);
        var camera = new GameObject("Camera").AddComponent<scrCamera>();
        camera.camobj.backgroundColor = levelData.backgroundColor;
        camera.gameObject.AddComponent<VideoBloom>();
        var background = new GameObject("BGStaticCam").AddComponent<Camera>();
        videoBG = Make.Child<VideoPlayer>(background.transform, "VideoBG");
        videoBG.targetCamera = background;
        videoBG.targetTexture = new RenderTexture(Screen.width, Screen.height, 0);
        new GameObject("DecorationManager").AddComponent<scrDecorationManager>()
            .MakeDecorations(levelData.decorations, Path.GetDirectoryName(ADOBase.levelPath) ?? "");
        new GameObject("UIController").AddComponent<scrUIController>();
        new GameObject("HitTextManager").AddComponent<scrHitTextManager>();
        new GameObject("MistakesManager").AddComponent<scrMistakesManager>();
        new GameObject("PressToStart").AddComponent<scrPressToStart>();
        new GameObject("DebugText").AddComponent<scrShowIfDebug>();
        Play();
        isLoading = false;
    }

    /// <summary>Readies the level: the planets come to life and the press-to-start text shows.</summary>
    public void Play()
    {
        foreach (var player in scrPlayerManager.instance.players)
            foreach (var planet in player.planetarySystem.planetList) planet.planetRenderer.Revive();
        scrCamera.instance.SetCustomFrameRate(false, 60f);
        FindObjectOfType<scrPressToStart>()?.ShowText();
    }

    /// <summary>Points the video player, which draws into a texture of the screen's size, at the level's background video.</summary>
    public void UpdateVideo()
    {
        string file = levelData.miscSettings.GetString("bgVideo");
        videoBG.gameObject.SetActive(file.Length > 0);
        if (file.Length == 0) return;
        videoBG.url = Path.Combine(Path.GetDirectoryName(ADOBase.levelPath) ?? "", file);
        videoBG.isLooping = levelData.miscSettings.GetBool("loopVideo");
        videoBG.enabled = true;
    }
}
