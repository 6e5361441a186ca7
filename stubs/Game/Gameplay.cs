// Stand-in for the game's gameplay objects: the controller with its states and input step, the
// conductor's clock, and the players who hit floors and hold keys on hold floors. Each hit, hold
// end and state change is written to the log.
using System;
using System.Collections.Generic;
using System.Linq;
using MonsterLove.StateMachine;
using UnityEngine;

public class scrConductor : MonoBehaviour
{
    public static scrConductor instance;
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

    public double dspTime => AudioSettings.dspTime;
    public float pitch => song != null ? song.pitch : 1f;

    /// <summary>The DSP time at which the song begins: after the countdown ticks.</summary>
    public double SongStartDsp => dspTimeSong + (separateCountdownTime ? crotchetAtStart / pitch * adjustedCountdownTicks : 0);

    /// <summary>Level time in seconds since the first beat, at the song's speed.</summary>
    public double songposition => (dspTime - SongStartDsp) * pitch - offsetSeconds;

    private void Awake() => instance = this;

    public void Setup(LevelData level)
    {
        bpm = level.bpm;
        crotchetAtStart = 60.0 / level.bpm;
        offsetSeconds = level.offset / 1000.0;
        adjustedCountdownTicks = level.countdownTicks;
        song.pitch = (float)(level.pitch / 100.0);
    }

    public void StartMusic()
    {
        dspTimeSong = dspTime;
        song.PlayScheduled(SongStartDsp);
    }

    private void Update()
    {
        if (!hasSongStarted && dspTimeSong > 0 && dspTime >= SongStartDsp) hasSongStarted = true;
    }
}

public class PlanetarySystem
{
    public double speed = 1;
}

/// <summary>
/// A player: lands on the next floor at each press, and on a hold floor keeps the pressing key in
/// holdKeys until it is released or the hold completes.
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
            foreach (var key in controller.PressedKeys()) Hit(key, tick);

        if (holdKeys.Count == 0 || currFloor == null || currFloor.holdLength < 0) return;
        currFloor.holdCompletion = HoldProgress(tick);
        _holdReleased = ValidInputWasReleased();
        UpdateHoldBehavior();
    }

    private void Hit(AnyKeyCode key, long tick)
    {
        var next = currFloor?.nextfloor;
        if (next == null) return;
        currFloor = next;
        holdKeys.Clear();
        Debug.Log($"[Game] Hit floor {next.seqID} key {key} at {(tick - SceneLoader.BootTick) / 10000.0:F1} ms");
        if (next.holdLength < 0) return;
        next.holdCompletion = 0f;
        holdKeys.Add(key);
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
/// key input into player updates until the last floor is reached (Done).
/// </summary>
public class scrController : MonoBehaviour
{
    private static readonly KeyCode[] KeyboardKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
        .Where(k => k != KeyCode.None && k < KeyCode.Mouse0).ToArray();

    public static scrController instance;
    public bool gameworld;
    public bool requireHolding = true;
    public scrPlayer playerOne;
    private readonly StateMachine<States> _stateMachine = new();
    private int frameOnAsyncInputDetected;
    private readonly List<KeyCode> _pressedKeys = new();
    internal readonly List<KeyCode> ReleasedKeys = new();

    public States state => _stateMachine.State;

    private void Awake()
    {
        instance = this;
        _stateMachine.Changed += s => Debug.Log("[Game] State " + s);
    }

    public void ChangeState(States s) => _stateMachine.ChangeState(s);

    /// <summary>The keys pressed in the current input step of either path.</summary>
    internal IEnumerable<AnyKeyCode> PressedKeys() => AsyncInputManager.isActive
        ? AsyncInputManager.keyDownMask.Select(k => new AnyKeyCode(k)).ToList()
        : _pressedKeys.Select(k => new AnyKeyCode(k)).ToList();

    private void Update()
    {
        AsyncInputManager.currFrameTick = SceneLoader.BootTick + (long)(Time.unscaledTimeAsDouble * TimeSpan.TicksPerSecond);
        UpdateInput();

        var conductor = scrConductor.instance;
        if (state == States.Start && scrPlayerManager.instance.AnyValidInputWasTriggered())
        {
            conductor.StartMusic();
            ChangeState(States.Countdown);
        }
        if (state == States.Countdown && conductor.dspTime >= conductor.SongStartDsp)
            ChangeState(States.PlayerControl);
        if (state == States.PlayerControl && playerOne.currFloor?.nextfloor == null && playerOne.holdKeys.Count == 0)
        {
            ChangeState(States.Done);
            Debug.Log("[Game] Level end");
        }
    }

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
