// Stand-in for the game's gameplay objects: the controller with its states and input step, the
// conductor's clock and its scheduled sounds, and the players who land on floors (by key, or on
// each floor's beat with autoplay) and hold keys on hold floors. Each hit, hold end, state change
// and level end is written to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using MonsterLove.StateMachine;
using TMPro;
using UnityEngine;

public class scrConductor : MonoBehaviour
{
    /// <summary>The player's timing settings.</summary>
    public class InputPreset
    {
        public int inputOffset;
    }

    public static scrConductor instance;
    public static InputPreset currentPreset = new();
    public AudioSource song;
    public double bpm = 100;
    public double crotchetAtStart = 0.6;
    /// <summary>Where the first beat lies in the song, in seconds.</summary>
    public double offsetSeconds;
    /// <summary>The DSP time at which the level was started.</summary>
    public double dspTimeSong;
    public bool separateCountdownTime = true;
    public int adjustedCountdownTicks = 4;
    public bool hasSongStarted;
    public int outputSampleRate;

    public double dspTime => AudioSettings.dspTime;
    public float pitch => song != null ? song.pitch : 1f;

    /// <summary>The DSP time at which the song begins: after the countdown ticks.</summary>
    public double SongStartDsp => dspTimeSong + (separateCountdownTime ? crotchetAtStart / pitch * adjustedCountdownTicks : 0);

    /// <summary>The DSP time of a beat counted from the first floor.</summary>
    public double BeatDsp(double beat) => SongStartDsp + (offsetSeconds + beat * 60.0 / bpm) / pitch;

    private void Awake() => instance = this;

    public void Setup(LevelData level)
    {
        bpm = level.bpm;
        crotchetAtStart = 60.0 / level.bpm;
        offsetSeconds = level.offset / 1000.0;
        adjustedCountdownTicks = Persistence.skipIntroBehavior == SkipIntroBehavior.Normal ? level.countdownTicks : 0;
        song.pitch = (float)(level.pitch / 100.0);
    }

    /// <summary>Starts the level now: the countdown ticks, then the song.</summary>
    public void StartMusic()
    {
        dspTimeSong = dspTime;
        for (int i = 0; i < adjustedCountdownTicks; i++)
            AudioManager.Instance.Play("sndKick", dspTimeSong + i * crotchetAtStart / pitch, 1f);
        song.PlayScheduled(SongStartDsp);
    }

    /// <summary>Plays a sound from time until endTime, looping it.</summary>
    public void PlayWithEndTime(string snd, double time, double endTime, float volume, int priority)
    {
        var source = AudioManager.Instance.MakeSource(AudioManager.Instance.FindOrLoadAudioClip(snd, null, false), priority);
        source.volume = volume;
        source.loop = true;
        source.PlayScheduled(time);
        source.SetScheduledEndTime(endTime);
    }

    internal void UpdateCurrentAudioOutput() => outputSampleRate = AudioSettings.outputSampleRate;

    private void Update()
    {
        UpdateCurrentAudioOutput();
        if (!hasSongStarted && dspTimeSong > 0 && dspTime >= SongStartDsp) hasSongStarted = true;
    }
}

/// <summary>Converts between the async input clock and the DSP clock.</summary>
public static class AsyncInputUtils
{
    public static void UpdateOffsetTime()
    {
        AsyncInputManager.offsetTick = AsyncInputManager.currFrameTick - (long)(AudioSettings.dspTime * 1e7);
        AsyncInputManager.offsetTickUpdated = true;
    }
}

/// <summary>
/// A player: lands on the next floor at each press (or on its beat with autoplay), and on a hold
/// floor keeps the pressing key in holdKeys until it is released or the hold completes.
/// </summary>
public class scrPlayer
{
    public bool alive = true;
    public scrFloor currFloor;
    public List<AnyKeyCode> holdKeys = new();
    public PlanetarySystem planetarySystem = new();
    private long _holdStartTick;
    private bool _holdReleased;

    public void Simulated_PlayerControl_Update(long? targetTick)
    {
        long tick = targetTick ?? AsyncInputManager.currFrameTick;
        var controller = scrController.instance;
        if (controller.state == States.PlayerControl && !RDC.auto)
            foreach (var key in controller.PressedKeys()) Hit(key, tick, AudioSettings.dspTime);

        if (holdKeys.Count == 0 || currFloor == null || currFloor.holdLength < 0) return;
        currFloor.holdCompletion = HoldProgress(tick);
        _holdReleased = ValidInputWasReleased();
        UpdateHoldBehavior();
    }

    /// <summary>With autoplay, lands on every floor whose beat has come.</summary>
    internal void AutoPlay()
    {
        var conductor = scrConductor.instance;
        while (currFloor?.nextfloor != null && conductor.BeatDsp(currFloor.nextfloor.entryBeat) <= conductor.dspTime)
            Hit(null, AsyncInputManager.currFrameTick, conductor.BeatDsp(currFloor.nextfloor.entryBeat));
    }

    /// <summary>
    /// Lands on the next floor: the hit sound at the hit's DSP time, its judgement, and on a hold
    /// floor a hold of the pressing key (autoplay, with no key, holds by itself).
    /// </summary>
    private void Hit(AnyKeyCode? key, long tick, double dsp)
    {
        var next = currFloor?.nextfloor;
        if (next == null) return;
        currFloor = next;
        holdKeys.Clear();
        Debug.Log($"[Game] Hit floor {next.seqID} key {(key?.ToString() ?? "auto")} at {(tick - SceneLoader.BootTick) / 10000.0:F1} ms");
        AudioManager.Instance.Play("sndHit", dsp, 1f);
        if (scrHitTextManager.instance) scrHitTextManager.instance.ShowHitText("Perfect!", next);
        if (next.nextfloor == null) scrController.instance.OnLandOnPortal();
        if (next.holdLength < 0 || key == null) return;
        next.holdCompletion = 0f;
        holdKeys.Add(key.Value);
        _holdStartTick = tick;
    }

    /// <summary>The share of the hold done at a tick: its turn lasts angleLength/π beats.</summary>
    private float HoldProgress(long tick)
    {
        var conductor = scrConductor.instance;
        double seconds = currFloor.angleLength / Math.PI * 60.0 / conductor.bpm / conductor.pitch / planetarySystem.speed;
        return (float)Math.Clamp((tick - _holdStartTick) / (seconds * TimeSpan.TicksPerSecond), 0, 1);
    }

    /// <summary>Drops every hold key that is no longer held and tells whether any was dropped.</summary>
    public bool ValidInputWasReleased()
    {
        bool released = false;
        for (int i = holdKeys.Count - 1; i >= 0; i--)
        {
            var key = holdKeys[i];
            bool held = key.value is AsyncKeyCode a
                ? AsyncInputManager.keyMask.Contains(a)
                : !scrController.instance.ReleasedKeys.Contains((KeyCode)key.value)
                  && RDInput.keyboardInput.CheckKeyState((KeyCode)key.value, ButtonState.Held);
            if (held) continue;
            holdKeys.RemoveAt(i);
            released = true;
        }
        return released;
    }

    private void UpdateHoldBehavior()
    {
        if (_holdReleased)
        {
            _holdReleased = false;
            holdKeys.Clear();
            Debug.Log($"[Game] Hold on floor {currFloor.seqID} ended at completion {currFloor.holdCompletion:F3}");
        }
        else if (currFloor.holdCompletion >= 1f)
        {
            holdKeys.Clear();
            Debug.Log($"[Game] Hold on floor {currFloor.seqID} completed");
        }
    }
}

public class scrPlayerManager : MonoBehaviour
{
    public static scrPlayerManager instance;
    public List<scrPlayer> players = new();

    private void Awake() => instance = this;

    /// <summary>True on a frame in which any key went down.</summary>
    public bool AnyValidInputWasTriggered() =>
        AsyncInputManager.isActive ? AsyncInputManager.frameDependentKeyDownMask.Count > 0 : Input.anyKeyDown;
}

/// <summary>
/// Runs the level: waits in Start for a key, counts in, then in PlayerControl turns the frame's
/// key input (or autoplay) into player updates until the portal at the last floor (Done). Escape
/// pauses; a key after the end travels on through the portal.
/// </summary>
public class scrController : MonoBehaviour
{
    private static readonly KeyCode[] KeyboardKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
        .Where(k => k != KeyCode.None && k < KeyCode.Mouse0).ToArray();

    public static scrController instance;
    public bool gameworld;
    public bool requireHolding = true;
    public bool noFail, noFailInfiniteMargin, paused, audioPaused, levelWasSkipped;
    public scrPlayer playerOne;
    public TextMeshProUGUI txtCongrats, txtAprilCongrats, txtAllStrictClear;
    public DetailedResults detailedResults;
    private bool disableCongratsMessage;
    private readonly StateMachine<States> _stateMachine = new();
    private int frameOnAsyncInputDetected;
    private readonly List<KeyCode> _pressedKeys = new();
    internal readonly List<KeyCode> ReleasedKeys = new();

    public States state => _stateMachine.State;
    public scrFloor currFloor => playerOne?.currFloor;

    private void Awake()
    {
        instance = this;
        _stateMachine.Changed += s => Debug.Log("[Game] State " + s);
        txtCongrats = Make.Child<TextMeshProUGUI>(transform, "txtCongrats");
        txtAprilCongrats = Make.Child<TextMeshProUGUI>(transform, "txtAprilCongrats");
        txtAllStrictClear = Make.Child<TextMeshProUGUI>(transform, "txtAllStrictClear");
        detailedResults = Make.Child<DetailedResults>(transform, "DetailedResults");
        foreach (var t in new[] { txtCongrats, txtAprilCongrats, txtAllStrictClear }) t.gameObject.SetActive(false);
    }

    public void ChangeState(States s) => _stateMachine.ChangeState(s);

    /// <summary>The keys pressed in the current input step of either path.</summary>
    internal IEnumerable<AnyKeyCode> PressedKeys() => AsyncInputManager.isActive
        ? AsyncInputManager.keyDownMask.Select(k => new AnyKeyCode(k)).ToList()
        : _pressedKeys.Select(k => new AnyKeyCode(k)).ToList();

    /// <summary>Asks the conductor to follow a changed audio output device.</summary>
    public static void CheckForAudioOutputChange()
    {
        if (scrConductor.instance) scrConductor.instance.UpdateCurrentAudioOutput();
    }

    private void Update()
    {
        AsyncInputManager.currFrameTick = SceneLoader.BootTick + (long)(Time.unscaledTimeAsDouble * TimeSpan.TicksPerSecond);
        if (AsyncInputManager.isActive) AsyncInputUtils.UpdateOffsetTime();
        if (Input.GetKeyDown(KeyCode.Escape)) TogglePauseGame();
        if (paused) return;
        UpdateInput();

        var conductor = scrConductor.instance;
        if (state == States.Countdown && conductor.dspTime >= conductor.SongStartDsp)
            ChangeState(States.PlayerControl);
        if (state == States.PlayerControl && RDC.auto)
            foreach (var player in scrPlayerManager.instance.players) player.AutoPlay();
    }

    /// <summary>A key pressed while the level waits starts it with its video; one pressed after its end travels on.</summary>
    private void LateUpdate()
    {
        if (paused) return;
        bool anyKey = scrPlayerManager.instance.AnyValidInputWasTriggered();
        if (state == States.Start && anyKey)
        {
            scrConductor.instance.StartMusic();
            if (scnGame.instance) scnGame.instance.UpdateVideo();
            ChangeState(States.Countdown);
        }
        else if (state == States.Done && anyKey && !RDC.auto)
            PortalTravelAction();
    }

    public void TogglePauseGame()
    {
        paused = !paused;
        audioPaused = paused;
        Debug.Log(paused ? "[Game] Paused" : "[Game] Resumed");
    }

    /// <summary>The player reached the portal: the congratulations, the results and the lanterns, then Done.</summary>
    internal void OnLandOnPortal()
    {
        if (!disableCongratsMessage)
        {
            txtCongrats.text = "Congratulations!";
            txtCongrats.gameObject.SetActive(true);
        }
        detailedResults.Show();
        if (scrUIController.instance) scrUIController.instance.ShowEndscreenLanterns();
        if (scrMistakesManager.instance) scrMistakesManager.instance.SaveCustom();
        ChangeState(States.Done);
        Debug.Log("[Game] Level end");
    }

    /// <summary>Leaves the finished level through the portal, back to the menu.</summary>
    private void PortalTravelAction() => ADOBase.loader.LoadSceneWithTransition(WipeDirection.Right, "scnLevelSelect");

    private void OnPlayerDied()
    {
        if (noFail) return;
        FailAction();
    }

    private void FailAction() => ChangeState(States.Fail);

    private void Fail2Action() => ChangeState(States.Fail2);

    /// <summary>
    /// Async: drains the SkyHook queue into the key masks and processes them at the first event's
    /// tick. Sync: asks the keyboard for each key's press and release, then updates the players.
    /// </summary>
    public void UpdateInput()
    {
        if (AsyncInputManager.isActive && RDInput.asyncKeyboard.isActive)
        {
            AsyncInputManager.keyDownMask.Clear();
            AsyncInputManager.keyUpMask.Clear();
            AsyncInputManager.frameDependentKeyDownMask.Clear();
            AsyncInputManager.frameDependentKeyUpMask.Clear();
            long tick = AsyncInputManager.currFrameTick;
            bool first = true;
            while (AsyncInputManager.keyQueue.TryDequeue(out var e))
            {
                if (first) tick = e.GetTimeInTicks();
                first = false;
                var key = new AsyncKeyCode(e.Key, e.Label);
                if (e.Type == SkyHook.EventType.KeyPressed)
                {
                    if (!AsyncInputManager.keyMask.Add(key)) continue;
                    AsyncInputManager.keyDownMask.Add(key);
                    AsyncInputManager.frameDependentKeyMask.Add(key);
                    AsyncInputManager.frameDependentKeyDownMask.Add(key);
                }
                else
                {
                    AsyncInputManager.keyMask.Remove(key);
                    AsyncInputManager.keyUpMask.Add(key);
                    AsyncInputManager.frameDependentKeyMask.Remove(key);
                    AsyncInputManager.frameDependentKeyUpMask.Add(key);
                }
            }
            if (!first) frameOnAsyncInputDetected = Time.frameCount;
            ProcessKeyInputs(tick);
            return;
        }

        _pressedKeys.Clear();
        ReleasedKeys.Clear();
        foreach (var key in KeyboardKeys)
        {
            if (RDInput.keyboardInput.CheckKeyState(key, ButtonState.Down)) _pressedKeys.Add(key);
            if (RDInput.keyboardInput.CheckKeyState(key, ButtonState.Up)) ReleasedKeys.Add(key);
        }
        foreach (var player in scrPlayerManager.instance.players)
            player.Simulated_PlayerControl_Update(null);
    }

    private void ProcessKeyInputs(long tick)
    {
        foreach (var player in scrPlayerManager.instance.players)
            player.Simulated_PlayerControl_Update(tick);
    }
}
