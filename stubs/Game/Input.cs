// Stand-in for the game's keyboard input: the sync keyboard read through engine Input, the async
// (SkyHook) key queue and key masks, and the key types both paths use; also the SkyHook event
// type itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

public enum ButtonState { Down, Up, Held }

/// <summary>The keyboard read through the engine's Input each frame.</summary>
public class RDInputType_Keyboard
{
    public bool isActive = true;

    public bool CheckKeyState(KeyCode key, ButtonState state)
    {
        return state switch
        {
            ButtonState.Down => Input.GetKeyDown(key),
            ButtonState.Up => Input.GetKeyUp(key),
            _ => Input.GetKey(key),
        };
    }
}

/// <summary>A keyboard fed by SkyHook events; active while async input is on.</summary>
public class RDInputType_AsyncKeyboard
{
    public bool isActive => AsyncInputManager.isActive;
}

public static class RDInput
{
    public static RDInputType_Keyboard keyboardInput = new();
    public static RDInputType_AsyncKeyboard asyncKeyboard = new();
    public static RDInputType_AsyncKeyboard asyncKeyboardLeft;
    public static RDInputType_AsyncKeyboard asyncKeyboardRight;
}

/// <summary>A SkyHook key: its raw code and its label; equal when both are equal.</summary>
public readonly record struct AsyncKeyCode(ushort key, KeyCode label);

/// <summary>A key of either input path: a boxed AsyncKeyCode or a boxed KeyCode.</summary>
public readonly struct AnyKeyCode : IEquatable<AnyKeyCode>
{
    public readonly object value;

    public AnyKeyCode(AsyncKeyCode key) { value = key; }
    public AnyKeyCode(KeyCode key) { value = key; }

    public bool Equals(AnyKeyCode other) => Equals(value, other.value);
    public override bool Equals(object obj) => obj is AnyKeyCode other && Equals(other);
    public override int GetHashCode() => value?.GetHashCode() ?? 0;
    public override string ToString() => value is AsyncKeyCode a ? a.label.ToString() : value?.ToString() ?? "";
}

/// <summary>
/// The async input state: SkyHook events wait in keyQueue until the controller drains them into
/// the key masks. Ticks are 100 ns of the system's monotonic clock, as SkyHook stamps its events;
/// a frame's tick is the clock at the game's start plus the frame's unscaled time.
/// </summary>
public static class AsyncInputManager
{
    /// <summary>The system clock in 100 ns ticks.</summary>
    internal static long ClockTicks() => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (10_000_000.0 / System.Diagnostics.Stopwatch.Frequency));

    public static bool isActive;
    public static long currFrameTick;
    public static long offsetTick;
    public static bool offsetTickUpdated;
    public static ConcurrentQueue<SkyHook.SkyHookEvent> keyQueue = new();
    public static HashSet<AsyncKeyCode> keyMask = new();
    public static HashSet<AsyncKeyCode> keyDownMask = new();
    public static HashSet<AsyncKeyCode> keyUpMask = new();
    public static HashSet<AsyncKeyCode> frameDependentKeyMask = new();
    public static HashSet<AsyncKeyCode> frameDependentKeyDownMask = new();
    public static HashSet<AsyncKeyCode> frameDependentKeyUpMask = new();

    /// <summary>Forgets every held key and every queued event.</summary>
    public static void ClearKeys()
    {
        keyQueue.Clear();
        keyMask.Clear();
        keyDownMask.Clear();
        keyUpMask.Clear();
        frameDependentKeyMask.Clear();
        frameDependentKeyDownMask.Clear();
        frameDependentKeyUpMask.Clear();
    }
}

namespace SkyHook
{
    public enum EventType { KeyPressed, KeyReleased }

    /// <summary>One key event of the SkyHook keyboard hook, stamped with its time.</summary>
    public struct SkyHookEvent
    {
        public EventType Type;
        public ushort Key;
        public KeyCode Label;
        public long Ticks;

        public long GetTimeInTicks() => Ticks;
    }
}

namespace MonsterLove.StateMachine
{
    /// <summary>Holds a state and reports each change.</summary>
    public class StateMachine<T> where T : struct, Enum
    {
        public T State { get; private set; }
        public event Action<T> Changed;

        public void ChangeState(T state)
        {
            if (EqualityComparer<T>.Default.Equals(State, state)) return;
            State = state;
            Changed?.Invoke(state);
        }
    }
}
