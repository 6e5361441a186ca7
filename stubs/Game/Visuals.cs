// Stand-in for the game's visible objects and their behaviour: planets with their renderers,
// orbit ring and particles, the floor renderers and portal particles, decorations, the camera
// (which renders into a texture when asked), bloom, the debug text, hit texts, the press-to-start
// text, the end screen (lanterns, results) and the mistakes manager. Nothing is drawn; the objects
// hold the state the game gives them.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Make
{
    /// <summary>A new child object of parent carrying one component.</summary>
    public static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }
}

public class PlanetColor
{
    public PlanetColor(Color color) { this.color = color; }
    public Color color;
}

/// <summary>A planet's looks: its sprite, particles, orbit ring and glow.</summary>
public class PlanetRenderer : MonoBehaviour
{
    public scrPlanetSprite sprite;
    public ParticleSystem coreParticles, tailParticles, tailParticlesCoop, sparks;
    public Renderer ring;
    public SpriteRenderer glow, faceSprite, faceDetails, samuraiSprite;
    public PlanetColor color;

    private void Awake()
    {
        sprite = Make.Child<scrPlanetSprite>(transform, "Sprite");
        sprite.meshRenderer = sprite.gameObject.AddComponent<MeshRenderer>();
        coreParticles = Make.Child<ParticleSystem>(transform, "CoreParticles");
        tailParticles = Make.Child<ParticleSystem>(transform, "TailParticles");
        tailParticlesCoop = Make.Child<ParticleSystem>(transform, "TailParticlesCoop");
        sparks = Make.Child<ParticleSystem>(transform, "Sparks");
        foreach (var ps in new[] { coreParticles, tailParticles, tailParticlesCoop, sparks }) ps.gameObject.AddComponent<ParticleSystemRenderer>();
        var ringObject = Make.Child<scrRing>(transform, "Ring");
        ring = ringObject.line = ringObject.gameObject.AddComponent<LineRenderer>();
        glow = Make.Child<SpriteRenderer>(transform, "Glow");
        faceSprite = Make.Child<SpriteRenderer>(transform, "Face");
        faceDetails = Make.Child<SpriteRenderer>(transform, "FaceDetails");
        samuraiSprite = Make.Child<SpriteRenderer>(transform, "Samurai");
    }

    public void SetColor(PlanetColor planetColor, bool includeTail)
    {
        color = planetColor;
        glow.color = planetColor.color;
    }

    /// <summary>Shows the planet again, ring and sprite included.</summary>
    public void Revive()
    {
        sprite.meshRenderer.enabled = true;
        ring.enabled = true;
    }

    /// <summary>The planet's death: sprite and ring are hidden.</summary>
    public void Destroy()
    {
        sprite.meshRenderer.enabled = false;
        ring.enabled = false;
    }
}

public class scrPlanetSprite : MonoBehaviour
{
    public MeshRenderer meshRenderer;
}

/// <summary>The orbit ring drawn around a planet.</summary>
public class scrRing : MonoBehaviour
{
    public Renderer line;

    public void Update() => line.enabled = true;

    /// <summary>Moves the ring to the other planet; it shows at once.</summary>
    public void Switch() => line.enabled = true;
}

public class scrPlanet : MonoBehaviour
{
    public PlanetRenderer planetRenderer;

    private void Awake() => planetRenderer = gameObject.AddComponent<PlanetRenderer>();
}

/// <summary>A player's planets: fire and ice orbit each other; the wind planet joins in three-planet levels.</summary>
public class PlanetarySystem
{
    public double speed = 1;
    public List<scrPlanet> planetList = new();
    public List<scrPlanet> allPlanets = new();
    public scrPlanet planetGreen;

    public void Init()
    {
        foreach (var (name, red) in new[] { ("PlanetRed", true), ("PlanetBlue", false) })
        {
            var planet = new GameObject(name).AddComponent<scrPlanet>();
            planet.planetRenderer.SetColor(Persistence.GetPlayerColor(red), true);
            planetList.Add(planet);
        }
        planetGreen = new GameObject("PlanetGreen").AddComponent<scrPlanet>();
        planetGreen.gameObject.SetActive(false);
        allPlanets.AddRange(planetList);
        allPlanets.Add(planetGreen);
        ApplyMultiplanetColors();
    }

    /// <summary>The wind planet takes its green.</summary>
    public void ApplyMultiplanetColors() => planetGreen.planetRenderer.SetColor(new PlanetColor(new Color(0.3f, 0.7f, 0f)), true);
}

public class FloorRenderer : MonoBehaviour
{
    public Renderer renderer;
}

/// <summary>The mesh that draws a hold floor's path.</summary>
public class scrHoldRenderer : MonoBehaviour
{
    public MeshRenderer m_meshRenderer;
}

/// <summary>The particles of the portal at the level's last floor; they run on unscaled time.</summary>
public class scrPortalParticles : MonoBehaviour
{
    private void Start()
    {
        foreach (var ps in GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.useUnscaledTime = true;
        }
    }
}

public class scrDecoration : MonoBehaviour { }

/// <summary>A decoration drawn from an image of the level's folder.</summary>
public class scrVisualDecoration : scrDecoration
{
    public scrDecorationManager manager;
    public SpriteRenderer spriteRenderer;

    public void SetSprite(Sprite sprite)
    {
        spriteRenderer.sprite = sprite;
        spriteRenderer.enabled = sprite != null;
    }
}

/// <summary>Holds the level's decorations; a decoration whose image is missing shows the not-found sprite.</summary>
public class scrDecorationManager : MonoBehaviour
{
    public static scrDecorationManager instance;
    public List<scrDecoration> allDecorations = new();
    public Sprite defaultSprite, notFoundSprite;

    private void Awake()
    {
        instance = this;
        defaultSprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
        notFoundSprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero);
    }

    /// <summary>Adds one decoration per image name; a name with no file next to the level gets the not-found sprite.</summary>
    public void MakeDecorations(IEnumerable<string> images, string levelFolder)
    {
        foreach (var image in images)
        {
            var deco = Make.Child<scrVisualDecoration>(transform, "Decoration " + image);
            deco.manager = this;
            deco.spriteRenderer = deco.gameObject.AddComponent<SpriteRenderer>();
            var found = System.IO.File.Exists(System.IO.Path.Combine(levelFolder, image));
            deco.SetSprite(found ? Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero) : notFoundSprite);
            allDecorations.Add(deco);
        }
    }

    /// <summary>Shows or hides the decorations that have no image of their own.</summary>
    public void ShowEmptyDecorations(bool show)
    {
        foreach (var d in allDecorations)
            if (d is scrVisualDecoration v && v.spriteRenderer.sprite == null) v.spriteRenderer.enabled = show;
    }
}

/// <summary>
/// The game camera. With forceRTCam (or a custom frame rate) it renders into a texture of the
/// screen's size, shown on the camera quad; with a custom frame rate it renders only at that rate.
/// </summary>
public class scrCamera : MonoBehaviour
{
    public static scrCamera instance;
    public bool forceRTCam;
    public bool enableCustomFPS;
    public float frameRate = 60f;
    public Camera camobj;
    private MeshRenderer camQuadMesh;
    private RenderTexture _rt;
    private double _lastCustomRender = double.NegativeInfinity;

    private void Awake()
    {
        instance = this;
        camobj = gameObject.AddComponent<Camera>();
        camQuadMesh = Make.Child<MeshRenderer>(transform, "CamQuad");
        camQuadMesh.sharedMaterial = new Material(Shader.Find("Unlit/Texture"));
    }

    private void Start() => camobj.enabled = true;

    /// <summary>Creates (or drops) the texture the camera renders into.</summary>
    public void SetupRTCam(bool enable)
    {
        if (_rt != null) _rt.Release();
        _rt = null;
        if (enable)
        {
            _rt = new RenderTexture(Screen.width, Screen.height, 24);
            _rt.Create();
        }
        camobj.targetTexture = _rt;
        camQuadMesh.sharedMaterial.mainTexture = _rt;
    }

    public void SetCustomFrameRate(bool enable, float frame)
    {
        enableCustomFPS = enable;
        frameRate = frame;
        camobj.enabled = !enable;
        SetupRTCam(enable);
    }

    private void Update()
    {
        if (enableCustomFPS) UpdateCustomFrameRateScreen();
    }

    /// <summary>Renders the camera by hand once 1/frameRate has passed since its last render.</summary>
    private void UpdateCustomFrameRateScreen()
    {
        if (Time.timeAsDouble - _lastCustomRender < 1.0 / frameRate) return;
        _lastCustomRender = Time.timeAsDouble;
        camobj.Render();
    }

    private void LateUpdate()
    {
        // With forceRTCam the texture follows the screen's size.
        if (forceRTCam && (_rt == null || _rt.width != Screen.width || _rt.height != Screen.height)) SetupRTCam(true);
        // Floors far behind the current one leave the view.
        var floor = scrController.instance ? scrController.instance.currFloor : null;
        if (floor == null || !scrLevelMaker.instance) return;
        foreach (var f in scrLevelMaker.instance.listFloors)
            if (f.enabled && f.seqID < floor.seqID - 8) f.OnBecameInvisible();
    }
}

/// <summary>The camera's bloom; its kernel is sized for a 720-line screen.</summary>
public class VideoBloom : MonoBehaviour
{
    public float KernelSize = 8f;
    /// <summary>The kernel size the last rendered image was blurred with.</summary>
    public float lastKernelSize;

    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        lastKernelSize = KernelSize;
        Graphics.Blit(source, destination);
    }
}

/// <summary>The debug text, shown only in debug mode.</summary>
public class scrShowIfDebug : MonoBehaviour
{
    private Text txt;
    private Color defaultColor;

    private void Awake()
    {
        txt = gameObject.AddComponent<Text>();
        defaultColor = txt.color;
    }

    private void Update() => txt.enabled = RDC.debug;
}

/// <summary>Shows the judgement of each hit ("Perfect!") as a text by the floor.</summary>
public class scrHitTextManager : MonoBehaviour
{
    public static scrHitTextManager instance;

    private void Awake() => instance = this;

    public void ShowHitText(string judgement, scrFloor floor)
    {
        var text = Make.Child<TextMeshProUGUI>(transform, "HitText");
        text.text = judgement;
        text.transform.position = floor.transform.position;
    }
}

/// <summary>Keeps the player's results of the custom levels played to their end.</summary>
public class scrMistakesManager : MonoBehaviour
{
    public static scrMistakesManager instance;
    public static readonly List<string> savedResults = new();

    private void Awake() => instance = this;

    internal void SaveCustom()
    {
        savedResults.Add(ADOBase.levelPath);
        Debug.Log("[Game] Results saved");
    }
}

public enum DifficultyUIMode { Hidden, VisibleIfNormal, Visible }

/// <summary>The "press any key" text shown before a level starts.</summary>
public class scrPressToStart : MonoBehaviour
{
    private TextMeshProUGUI _text;

    private void Awake()
    {
        _text = gameObject.AddComponent<TextMeshProUGUI>();
        _text.text = "Press any key to start";
        _text.enabled = false;
    }

    public void ShowText() => _text.enabled = true;

    private void Update()
    {
        if (scrController.instance && scrController.instance.state != States.Start) _text.enabled = false;
    }
}

/// <summary>The level's on-screen UI: the difficulty container and the end screen.</summary>
public class scrUIController : MonoBehaviour
{
    public static scrUIController instance;
    public GameObject difficultyContainer;
    public EndscreenLanterns lanterns;

    private void Awake()
    {
        instance = this;
        difficultyContainer = new GameObject("DifficultyContainer");
        difficultyContainer.transform.SetParent(transform, false);
        difficultyContainer.SetActive(false);
        lanterns = Make.Child<EndscreenLanterns>(transform, "EndscreenLanterns");
    }

    public void ShowDifficultyContainer(DifficultyUIMode mode) =>
        difficultyContainer.SetActive(!ADOBase.lm.hideDifficultyUI &&
            (mode == DifficultyUIMode.Visible || (mode == DifficultyUIMode.VisibleIfNormal && GCS.difficulty == Difficulty.Normal)));

    internal void ShowEndscreenLanterns() => lanterns.Show();

    public void HideEndscreenLanterns() => lanterns.Hide();
}

/// <summary>One running animation of the end screen.</summary>
public class LanternSequence
{
    public bool isPlaying = true;
    public void Kill(bool complete) => isPlaying = false;
}

/// <summary>The end screen's lanterns, lit one after another by their animations.</summary>
public class EndscreenLanterns : MonoBehaviour
{
    private LanternSequence[] lampSequences;
    private LanternSequence chainSequence;

    private void Awake() => gameObject.SetActive(false);

    /// <summary>Lights the lanterns and returns how many there are.</summary>
    public int Show()
    {
        gameObject.SetActive(true);
        lampSequences = new[] { new LanternSequence(), new LanternSequence(), new LanternSequence() };
        chainSequence = new LanternSequence();
        return lampSequences.Length;
    }

    public void Hide()
    {
        if (lampSequences != null)
            foreach (var s in lampSequences) s?.Kill(false);
        chainSequence?.Kill(false);
        gameObject.SetActive(false);
    }
}

/// <summary>The results panel shown at the end of a level.</summary>
public class DetailedResults : MonoBehaviour
{
    private void Awake() => gameObject.SetActive(false);

    public void Show()
    {
        enabled = true;
        gameObject.SetActive(true);
    }
}
