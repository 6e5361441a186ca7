/*
 * Filters raw keyboard input to suppress key chatter. Input arrives two ways: queued SkyHook
 * events, which are sorted, grouped into simulation steps and filtered per event, and per-frame
 * Unity key queries, whose boolean result is rewritten in place. Both paths share one set of
 * rules. A press within the threshold of the last accepted press is dropped. A re-press within the
 * threshold of a release during a protected hold is bridged so the hold looks unbroken. A release
 * is hidden when its press was dropped. Early hold releases go from pending to confirmed before
 * the player code consumes them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using AntiChatter.Config;
using MonsterLove.StateMachine;
using SkyHook;
using UnityEngine;

namespace AntiChatter.Core
{
    /// <summary>
    /// All state is static and shared by both input paths, so every call assumes the single game
    /// thread.
    /// </summary>
    public static class InputDebounceManager
    {
        /// <summary>
        /// Ticks here are 100 ns units, so 1 ms is 10,000 ticks and all threshold comparisons use
        /// this scale.
        /// </summary>
        public const long TicksPerMillisecond = 10_000;
        /// <summary>
        /// Set to each event's time while a step is filtered, and reset to 0 by ClearAsyncState; a
        /// value of 0 makes HandleHoldKeyReleaseCheck fall back to AsyncInputManager.currFrameTick.
        /// </summary>
        public static long CurrentAsyncSimulationTick { get; set; }

        /// <summary>
        /// Tracks physical key state by raw key so that OS auto-repeat presses, which arrive while
        /// the key is still down, are recognised and never restart the debounce window.
        /// </summary>
        private static readonly Dictionary<ushort, AsyncKeyCode> AsyncPhysicallyDown = new();
        /// <summary>
        /// Keys whose press was accepted or bridged, so the game should see them as down; a release
        /// is only passed on for keys in this set.
        /// </summary>
        private static readonly HashSet<ushort> AsyncLogicallyDown = new();
        /// <summary>
        /// Time of the last accepted press per key; blocked presses do not update it, so the window
        /// always counts from the accepted press.
        /// </summary>
        private static readonly Dictionary<ushort, long> AsyncLastValidPressTick = new();
        /// <summary>
        /// Time of the last physical release per key, written for every release, including those
        /// whose press was dropped.
        /// </summary>
        private static readonly Dictionary<ushort, long> AsyncLastReleaseTick = new();
        /// <summary>
        /// Async hold keys whose bounce was bridged; they are put back into the input masks each
        /// frame until a release for that key arrives or the next extraction clears the list.
        /// </summary>
        private static readonly List<AsyncKeyCode> ReconnectedHoldKeysThisFrame = new();

        /// <summary>
        /// Snapshot of an early hold release: the floor it happened on, how far the hold had
        /// progressed, and the tick of the key-up.
        /// </summary>
        private readonly struct EarlyReleaseInfo
        {
            public readonly int FloorSeqId;
            public readonly float HoldCompletionAtRelease;
            public readonly long ReleaseTick;
            public EarlyReleaseInfo(int floorSeqId, float holdCompletionAtRelease, long releaseTick)
            {
                FloorSeqId = floorSeqId;
                HoldCompletionAtRelease = holdCompletionAtRelease;
                ReleaseTick = releaseTick;
            }
        }

        /// <summary>
        /// One pending entry per player and key, created when a hold key goes up inside the bounce
        /// window and removed once it is re-pressed or the window has passed.
        /// </summary>
        private static readonly Dictionary<(scrPlayer player, AnyKeyCode key), EarlyReleaseInfo> PendingEarlyHoldReleases = new();
        /// <summary>
        /// At most one confirmed release per player, to be read once through
        /// TryConsumeConfirmedEarlyRelease.
        /// </summary>
        private static readonly Dictionary<scrPlayer, EarlyReleaseInfo> ConfirmedEarlyHoldReleases = new();

        /// <summary>
        /// The sync path mirrors the async dictionaries but keys by Unity KeyCode and measures time
        /// with GetStopwatchTicks.
        /// </summary>
        private static readonly Dictionary<KeyCode, long> SyncLastValidPressTick = new();
        private static readonly Dictionary<KeyCode, long> SyncLastReleaseTick = new();
        private static readonly HashSet<KeyCode> SyncLogicallyDown = new();
        /// <summary>
        /// Caches the filtered answer per key and state for the current frame, so repeated queries
        /// in one frame return the same value and do not rerun the stateful logic or count a block
        /// twice.
        /// </summary>
        private static readonly Dictionary<(KeyCode key, ButtonState state), (int frame, bool result)> SyncFrameCache = new();

        /// <summary>
        /// Statistics are only changed by RecordBlocked and ResetStats.
        /// </summary>
        public static int BlockedCount { get; private set; }
        public static string LastBlockedKey { get; private set; } = "-";
        public static double LastBlockedDeltaMs { get; private set; }

        /// <summary>
        /// Converts the configured threshold to ticks, rounding to the nearest tick, so 2.5 ms
        /// gives 25,000; zero or negative gives 0, which every caller treats as filtering off.
        /// </summary>
        public static long GetThresholdTicks()
        {
            double ms = AntiChatterConfig.ThresholdMs;
            if (ms <= 0.0) return 0;
            return (long)System.Math.Round(ms * TicksPerMillisecond);
        }

        /// <summary>
        /// Rescales the raw Stopwatch timestamp to 10 MHz ticks: with a frequency of 3,000,000, a
        /// timestamp of 3,000,000 (one second) becomes 10,000,000 ticks.
        /// </summary>
        public static long GetStopwatchTicks()
        {
            return (long)(Stopwatch.GetTimestamp() * (10_000_000.0 / Stopwatch.Frequency));
        }

        public static void ResetStats()
        {
            BlockedCount = 0;
            LastBlockedKey = "-";
            LastBlockedDeltaMs = 0.0;
        }
        /// <summary>
        /// The last press and release ticks and all sync state survive this reset, so debounce
        /// windows still apply across it.
        /// </summary>
        public static void ClearAsyncState()
        {
            AsyncPhysicallyDown.Clear();
            AsyncLogicallyDown.Clear();
            ReconnectedHoldKeysThisFrame.Clear();
            PendingEarlyHoldReleases.Clear();
            ConfirmedEarlyHoldReleases.Clear();
            CurrentAsyncSimulationTick = 0;
        }


        private static void RecordBlocked(string keyName, double deltaMs)
        {
            BlockedCount++;
            LastBlockedKey = keyName;
            LastBlockedDeltaMs = deltaMs;
        }

        /// <summary>
        /// True while the player is on a hold floor and its hold has not yet reached the end
        /// window, where a release would count as the normal end of the hold. Dead players, other
        /// controller states, non-hold floors and, in gameworld mode, levels without required
        /// holding or the checkpoint floor all return false.
        /// </summary>
        public static bool IsPlayerInProtectedHoldBody(scrPlayer player)
        {
            if (player == null || !player.alive || ADOBase.controller == null || ADOBase.conductor == null)
                return false;

            if (ADOBase.controller.state != States.PlayerControl)
                return false;
            if (ADOBase.controller.gameworld && !ADOBase.controller.requireHolding)
                return false;

            scrFloor floor = player.currFloor;
            if (floor == null || floor.holdLength <= -1) return false;
            if (ADOBase.controller.gameworld && GCS.checkpointNum == floor.seqID) return false;

            // The angle window is derived from the effective BPM (song BPM times planet speed),
            // the song pitch and the difficulty.
            double bpm = ADOBase.conductor.bpm * ADOBase.controller.playerOne.planetarySystem.speed;
            float songPitch = ADOBase.conductor.song != null ? ADOBase.conductor.song.pitch : 1f;
            double counted = scrMisc.GetAdjustedAngleBoundaryInDeg(GCS.difficulty, (float)bpm, songPitch, 1).Counted;
            double anglePerSixtyFrames = counted * 0.01745329238474369; 

            // Outside gameworld the hold length is measured as PI*(2*holdLength+1); for holdLength
            // 1 that is about 9.42, and an angle of 0.94 gives a cutoff near 0.9, so completions
            // up to 0.9 count as protected.
            if (!ADOBase.controller.gameworld)
            {
                double totalLength = System.Math.PI * (floor.holdLength * 2 + 1);
                if (totalLength <= 0.0) return false;
                double completionCutoff = 1.0 - (anglePerSixtyFrames / totalLength);
                return floor.holdCompletion <= completionCutoff;
            }
            else
            {
                // In gameworld the floor's angleLength is used instead, the window is scaled by
                // the next floor's marginScale (1 when there is none), and the cutoff itself is
                // excluded.
                if (floor.angleLength <= 0.0) return false;
                float marginScale = floor.nextfloor != null ? (float)floor.nextfloor.marginScale : 1f;
                double completionCutoff = 1.0 - (anglePerSixtyFrames * marginScale / floor.angleLength);
                return floor.holdCompletion < completionCutoff;
            }
        }

        /// <summary>
        /// Matches any key of this player, but only entries made on the player's current floor;
        /// entries from earlier floors are ignored, not removed.
        /// </summary>
        public static bool HasPendingEarlyHoldRelease(scrPlayer player)
        {
            if (player == null || !player.alive || player.currFloor == null) return false;
            if (PendingEarlyHoldReleases.Count == 0) return false;

            int floorSeqId = player.currFloor.seqID;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                if (kvp.Key.player == player && kvp.Value.FloorSeqId == floorSeqId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the earliest moment, no later than upToTick, at which a pending async release
        /// leaves its bounce window. This lets the caller process it at that time instead of
        /// waiting for the next event. Sync entries and entries of dead or moved players are
        /// skipped.
        /// </summary>
        public static bool TryGetEarliestExpiredPendingReleaseTick(long upToTick, out long expireTick)
        {
            expireTick = 0;
            if (PendingEarlyHoldReleases.Count == 0 || !AntiChatterConfig.Enabled || !AntiChatterConfig.HoldBounceProtection)
                return false;

            long thresholdTicks = GetThresholdTicks();
            if (thresholdTicks <= 0)
                return false;

            long earliest = long.MaxValue;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                scrPlayer p = kvp.Key.player;
                if (p == null || !p.alive || p.currFloor == null || p.currFloor.seqID != kvp.Value.FloorSeqId)
                    continue;

                if (!(kvp.Key.key.value is AsyncKeyCode))
                    continue;

                // Example: a release at 1,000,000 with a 50,000 threshold expires at 1,050,000,
                // which is reported when upToTick is 1,060,000 but not when it is 1,040,000.
                long expireAt = kvp.Value.ReleaseTick + thresholdTicks;
                if (expireAt > upToTick)
                    continue;
                if (expireAt < earliest)
                    earliest = expireAt;
            }

            if (earliest != long.MaxValue)
            {
                expireTick = earliest;
                return true;
            }
            return false;
        }

        
        /// <summary>
        /// Like HasPendingEarlyHoldRelease but limited to one raw async key; the caller must pass a
        /// non-null player.
        /// </summary>
        private static bool HasPendingEarlyHoldReleaseForAsyncKey(scrPlayer player, ushort rawKey)
        {
            if (player.currFloor == null || PendingEarlyHoldReleases.Count == 0) return false;
            int floorSeqId = player.currFloor.seqID;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                if (kvp.Key.player == player && kvp.Value.FloorSeqId == floorSeqId)
                {
                    if (kvp.Key.key.value is AsyncKeyCode ak && ak.key == rawKey) return true;
                }
            }
            return false;
        }

        private static bool HasPendingEarlyHoldReleaseForSyncKey(scrPlayer player, KeyCode key)
        {
            if (player.currFloor == null || PendingEarlyHoldReleases.Count == 0) return false;
            int floorSeqId = player.currFloor.seqID;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                if (kvp.Key.player == player && kvp.Value.FloorSeqId == floorSeqId)
                {
                    if (kvp.Key.key.value is KeyCode kc && kc == key) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops the pending release for this raw key for every player and floor; keys are
        /// collected first because a dictionary cannot be changed while it is enumerated.
        /// </summary>
        private static void ClearPendingEarlyReleaseForAsyncKey(ushort rawKey)
        {
            if (PendingEarlyHoldReleases.Count == 0) return;
            List<(scrPlayer, AnyKeyCode)> toRemove = null;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                if (kvp.Key.key.value is AsyncKeyCode ak && ak.key == rawKey)
                {
                    toRemove ??= new List<(scrPlayer, AnyKeyCode)>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
                foreach (var k in toRemove) PendingEarlyHoldReleases.Remove(k);
        }

        private static void ClearPendingEarlyReleaseForSyncKey(KeyCode key)
        {
            if (PendingEarlyHoldReleases.Count == 0) return;
            List<(scrPlayer, AnyKeyCode)> toRemove = null;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                if (kvp.Key.key.value is KeyCode kc && kc == key)
                {
                    toRemove ??= new List<(scrPlayer, AnyKeyCode)>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
                foreach (var k in toRemove) PendingEarlyHoldReleases.Remove(k);
        }

        /// <summary>
        /// Removes a confirmed release that belongs to another floor, and any pending release of
        /// this player that is on another floor or whose key is down again. A dead player or one
        /// without a floor gets id -1, which clears every entry whose floor id is not -1.
        /// </summary>
        public static void CleanupStaleEarlyReleases(scrPlayer player)
        {
            if (player == null) return;
            int currentFloorSeqId = player.alive && player.currFloor != null ? player.currFloor.seqID : -1;

            if (ConfirmedEarlyHoldReleases.TryGetValue(player, out var confirmed) && confirmed.FloorSeqId != currentFloorSeqId)
                ConfirmedEarlyHoldReleases.Remove(player);

            if (PendingEarlyHoldReleases.Count == 0) return;
            List<(scrPlayer, AnyKeyCode)> toRemove = null;
            foreach (var kvp in PendingEarlyHoldReleases)
            {
                if (kvp.Key.player != player) continue;

                bool isDown;
                if (kvp.Key.key.value is AsyncKeyCode ak)
                    isDown = AsyncLogicallyDown.Contains(ak.key);
                else if (kvp.Key.key.value is KeyCode kc)
                    isDown = SyncLogicallyDown.Contains(kc);
                else
                    isDown = false;

                if (kvp.Value.FloorSeqId != currentFloorSeqId || isDown)
                {
                    toRemove ??= new List<(scrPlayer, AnyKeyCode)>();
                    toRemove.Add(kvp.Key);
                }
            }
            if (toRemove != null)
                foreach (var k in toRemove) PendingEarlyHoldReleases.Remove(k);
        }

        /// <summary>
        /// One-shot read: the confirmed entry is removed even when it turns out to be for another
        /// floor or the player is no longer alive.
        /// </summary>
        public static bool TryConsumeConfirmedEarlyRelease(scrPlayer player, out float holdCompletionAtRelease)
        {
            holdCompletionAtRelease = 0f;
            if (player == null || !ConfirmedEarlyHoldReleases.TryGetValue(player, out var info))
                return false;

            ConfirmedEarlyHoldReleases.Remove(player);

            if (!player.alive || player.currFloor == null || player.currFloor.seqID != info.FloorSeqId)
                return false;

            holdCompletionAtRelease = info.HoldCompletionAtRelease;
            return true;
        }

        /// <summary>
        /// A key is protected when it is one of a player's hold keys and that player is either
        /// inside the protected hold body or still has a pending early release for this key.
        /// </summary>
        private static bool IsAsyncKeyInProtectedHold(ushort rawKey)
        {
            if (ADOBase.playerManager == null || ADOBase.playerManager.players == null) return false;
            foreach (scrPlayer p in ADOBase.playerManager.players)
            {
                if (p == null || !p.alive || p.holdKeys == null) continue;
                bool isHoldFrame = IsPlayerInProtectedHoldBody(p) || HasPendingEarlyHoldReleaseForAsyncKey(p, rawKey);
                if (!isHoldFrame) continue;
                for (int i = 0; i < p.holdKeys.Count; i++)
                {
                    if (p.holdKeys[i].value is AsyncKeyCode ak && ak.key == rawKey) return true;
                }
            }
            return false;
        }

        private static bool IsSyncKeyInProtectedHold(KeyCode key)
        {
            if (ADOBase.playerManager == null || ADOBase.playerManager.players == null) return false;
            foreach (scrPlayer p in ADOBase.playerManager.players)
            {
                if (p == null || !p.alive || p.holdKeys == null) continue;
                bool isHoldFrame = IsPlayerInProtectedHoldBody(p) || HasPendingEarlyHoldReleaseForSyncKey(p, key);
                if (!isHoldFrame) continue;
                for (int i = 0; i < p.holdKeys.Count; i++)
                {
                    if (p.holdKeys[i].value is KeyCode kc && kc == key) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the hold key should still count as held. That happens when the key is
        /// logically down again, or when it went up less than the threshold ago during a protected
        /// hold; the first such check records a pending release. Otherwise the release is confirmed
        /// with the completion from the moment it went up, and false is returned. A release outside
        /// any protected hold and without a pending entry returns false and records nothing.
        /// </summary>
        public static bool HandleHoldKeyReleaseCheck(scrPlayer player, AnyKeyCode holdKey, bool isInProtectedHoldBody, long nowStopwatchTicks)
        {
            if (!AntiChatterConfig.Enabled || !AntiChatterConfig.HoldBounceProtection || player.currFloor == null)
                return false;
            long thresholdTicks = GetThresholdTicks();
            if (thresholdTicks <= 0) return false;

            int floorSeqId = player.currFloor.seqID;
            float currentHoldCompletion = player.currFloor.holdCompletion;

            // A pending entry from an earlier floor is treated as absent.
            bool isPending = PendingEarlyHoldReleases.TryGetValue((player, holdKey), out var pending) && pending.FloorSeqId == floorSeqId;

            if (holdKey.value is AsyncKeyCode ak)
            {
                // The key was re-pressed and bridged, so the mask entries are restored and the
                // pending release is dropped.
                if (AsyncLogicallyDown.Contains(ak.key))
                {
                    if (!ReconnectedHoldKeysThisFrame.Contains(ak)) ReconnectedHoldKeysThisFrame.Add(ak);
                    AsyncInputManager.keyMask.Add(ak);
                    AsyncInputManager.frameDependentKeyMask.Add(ak);
                    PendingEarlyHoldReleases.Remove((player, holdKey));
                    return true;
                }

                if (!isInProtectedHoldBody && !isPending)
                    return false;

                // Uses the tick of the event being filtered when called during step filtering,
                // otherwise the current frame tick.
                long now = CurrentAsyncSimulationTick > 0 ? CurrentAsyncSimulationTick : AsyncInputManager.currFrameTick;

                if (AsyncLastReleaseTick.TryGetValue(ak.key, out long lastKeyUpTime))
                {
                    long releaseDelta = now - lastKeyUpTime;
                    // A release tick later than now is clamped to 0, so on the async path it
                    // counts as inside the window.
                    if (releaseDelta < 0) releaseDelta = 0;

                    // Storing the key-up tick rather than now makes the window in
                    // TryGetEarliestExpiredPendingReleaseTick count from the real release.
                    if (releaseDelta < thresholdTicks)
                    {
                        if (!isPending)
                            PendingEarlyHoldReleases[(player, holdKey)] = new EarlyReleaseInfo(floorSeqId, currentHoldCompletion, lastKeyUpTime);
                        return true;
                    }
                }

                // A pending entry keeps the completion and tick from the first check, so a
                // confirmed release reflects when the key actually went up, not when the window
                // expired.
                float holdCompletionAtRelease = isPending ? pending.HoldCompletionAtRelease : currentHoldCompletion;
                long releaseTick = isPending ? pending.ReleaseTick : now;

                PendingEarlyHoldReleases.Remove((player, holdKey));
                ConfirmedEarlyHoldReleases[player] = new EarlyReleaseInfo(floorSeqId, holdCompletionAtRelease, releaseTick);
                return false;
            }
            else if (holdKey.value is KeyCode kc)
            {
                // Removing the release tick means a later Down query cannot treat this key as a
                // hold bounce again.
                if (SyncLogicallyDown.Contains(kc))
                {
                    SyncLastReleaseTick.Remove(kc);
                    PendingEarlyHoldReleases.Remove((player, holdKey));
                    return true;
                }

                if (!isInProtectedHoldBody && !isPending)
                    return false;

                if (SyncLastReleaseTick.TryGetValue(kc, out long lastKeyUpTime))
                {
                    long releaseDelta = nowStopwatchTicks - lastKeyUpTime;
                    // Unlike the async path, a negative delta is not clamped here and leads
                    // straight to confirmation.
                    if (releaseDelta >= 0 && releaseDelta < thresholdTicks)
                    {
                        if (!isPending)
                            PendingEarlyHoldReleases[(player, holdKey)] = new EarlyReleaseInfo(floorSeqId, currentHoldCompletion, lastKeyUpTime);
                        return true;
                    }
                }

                float holdCompletionAtRelease = isPending ? pending.HoldCompletionAtRelease : currentHoldCompletion;

                PendingEarlyHoldReleases.Remove((player, holdKey));
                // The sync path stores the current stopwatch tick as the release tick, even when a
                // pending entry exists.
                ConfirmedEarlyHoldReleases[player] = new EarlyReleaseInfo(floorSeqId, holdCompletionAtRelease, nowStopwatchTicks);
                return false;
            }
            return false;
        }

        /// <summary>
        /// Re-adds every bridged hold key to both input masks so that the game keeps seeing them as
        /// pressed.
        /// </summary>
        public static void RestoreReconnectedAsyncHoldKeys()
        {
            if (ReconnectedHoldKeysThisFrame.Count == 0) return;
            for (int i = 0; i < ReconnectedHoldKeysThisFrame.Count; i++)
            {
                AsyncKeyCode ak = ReconnectedHoldKeysThisFrame[i];
                AsyncInputManager.keyMask.Add(ak);
                AsyncInputManager.frameDependentKeyMask.Add(ak);
            }
        }

        /// <summary>
        /// Drains the SkyHook queue, sorts events by time and splits them into steps that can be
        /// processed one at a time. Each step holds events of one tick with no key repeated.
        /// Returns false when input is inactive or nothing was queued, leaving steps null.
        /// </summary>
        public static bool ExtractSortedSimulationSteps(out List<List<SkyHookEvent>> steps)
        {
            steps = null;
            // Cleared before the early returns, so bridged keys from the last frame are not
            // restored unless they are bridged again.
            ReconnectedHoldKeysThisFrame.Clear();

            if (!AsyncInputManager.isActive || AsyncInputManager.keyQueue == null || AsyncInputManager.keyQueue.IsEmpty)
                return false;

            List<SkyHookEvent> allEvents = new();
            while (AsyncInputManager.keyQueue.TryDequeue(out SkyHookEvent e))
                allEvents.Add(e);

            if (allEvents.Count == 0)
                return false;

            if (allEvents.Count > 1)
            {
                allEvents.Sort((a, b) => a.GetTimeInTicks().CompareTo(b.GetTimeInTicks()));
            }

            steps = new List<List<SkyHookEvent>>();
            List<SkyHookEvent> currentStep = new();
            HashSet<ushort> currentStepKeys = new();
            // Example: A down at 100, B down at 100, A up at 100 and A down at 120 give the steps
            // [A down, B down], [A up] and [A down], because a second A event at the same tick
            // starts a new step.
            long currentStepTick = allEvents[0].GetTimeInTicks();

            for (int i = 0; i < allEvents.Count; i++)
            {
                SkyHookEvent ev = allEvents[i];
                ushort rawKey = ev.Key;
                long evTick = ev.GetTimeInTicks();
                if (currentStep.Count > 0)
                {
                    if (evTick != currentStepTick || currentStepKeys.Contains(rawKey))
                    {
                        steps.Add(currentStep);
                        currentStep = new List<SkyHookEvent>();
                        currentStepKeys.Clear();
                        currentStepTick = evTick;
                    }
                }
                currentStep.Add(ev);
                currentStepKeys.Add(rawKey);
            }
            if (currentStep.Count > 0)
            {
                steps.Add(currentStep);
            }

            return steps.Count > 0;
        }

        /// <summary>
        /// Decides for each event of one step whether the game may see it and updates key state as
        /// a side effect. Events that are not kept are dropped. anyKeyPressedSeen reports any raw
        /// press, including dropped ones.
        /// </summary>
        public static void FilterAsyncSimulationStep(List<SkyHookEvent> stepEvents, out List<SkyHookEvent> keptEvents, out bool anyKeyPressedSeen)
        {
            anyKeyPressedSeen = false;
            keptEvents = new List<SkyHookEvent>(stepEvents.Count);
            bool enabled = AntiChatterConfig.Enabled;
            long thresholdTicks = GetThresholdTicks();
            bool holdBounce = AntiChatterConfig.HoldBounceProtection;

            for (int i = 0; i < stepEvents.Count; i++)
            {
                SkyHookEvent ev = stepEvents[i];
                ushort rawKey = ev.Key;
                long evTick = ev.GetTimeInTicks();
                // Every event moves the shared simulation clock forward before it is judged.
                CurrentAsyncSimulationTick = evTick; // Sync global simulation time with event time

                if (ev.Type == SkyHook.EventType.KeyPressed)
                {
                    anyKeyPressedSeen = true;
                    // An auto-repeat press: it is kept only when the key is logically down and
                    // never touches any timestamp.
                    if (AsyncPhysicallyDown.ContainsKey(rawKey))
                    {
                        if (AsyncLogicallyDown.Contains(rawKey))
                        {
                            keptEvents.Add(ev);
                        }
                        continue;
                    }

                    AsyncKeyCode ak = new AsyncKeyCode(rawKey, ev.Label);
                    AsyncPhysicallyDown[rawKey] = ak;

                    // With filtering off, every press is accepted but its state is still recorded,
                    // so turning filtering on later starts from a consistent state.
                    if (!enabled || thresholdTicks <= 0)
                    {
                        AsyncLastValidPressTick[rawKey] = evTick;
                        AsyncLogicallyDown.Add(rawKey);
                        ClearPendingEarlyReleaseForAsyncKey(rawKey);
                        keptEvents.Add(ev);
                        continue;
                    }

                    // Hold bounce: a re-press within the threshold of the last release during a
                    // protected hold makes the key logically down again and restores it in the
                    // masks. The press itself is dropped, so the game sees one unbroken hold, and
                    // it is counted as blocked.
                    if (holdBounce && IsAsyncKeyInProtectedHold(rawKey) && AsyncLastReleaseTick.TryGetValue(rawKey, out long holdUpTick))
                    {
                        long holdReleaseDelta = evTick - holdUpTick;
                        if (holdReleaseDelta >= 0 && holdReleaseDelta < thresholdTicks)
                        {
                            AsyncLogicallyDown.Add(rawKey);
                            ClearPendingEarlyReleaseForAsyncKey(rawKey);
                            if (!ReconnectedHoldKeysThisFrame.Contains(ak)) ReconnectedHoldKeysThisFrame.Add(ak);
                            AsyncInputManager.keyMask.Add(ak);
                            AsyncInputManager.frameDependentKeyMask.Add(ak);
                            RecordBlocked(ev.Label.ToString(), holdReleaseDelta / (double)TicksPerMillisecond);
                            continue;
                        }
                    }

                    // Chatter: with a 30 ms threshold (300,000 ticks) and an accepted press at
                    // 1,000,000, a press at 1,200,000 is blocked as 20 ms, and one at 1,400,000 is
                    // accepted.
                    if (AsyncLastValidPressTick.TryGetValue(rawKey, out long lastValidPressTick))
                    {
                        long delta = evTick - lastValidPressTick;
                        if (delta >= 0 && delta < thresholdTicks)
                        {
                            // Clearing the logical state makes the matching release be dropped as
                            // well.
                            AsyncLogicallyDown.Remove(rawKey);
                            RecordBlocked(ev.Label.ToString(), delta / (double)TicksPerMillisecond);
                            continue;
                        }
                    }

                    // An accepted press restarts the chatter window and cancels any pending early
                    // release for the key.
                    AsyncLastValidPressTick[rawKey] = evTick;
                    AsyncLogicallyDown.Add(rawKey);
                    ClearPendingEarlyReleaseForAsyncKey(rawKey);
                    keptEvents.Add(ev);
                }
                else if (ev.Type == SkyHook.EventType.KeyReleased)
                {
                    // The physical release is always recorded, even for keys whose press was
                    // dropped, so the hold bounce window counts from every real key-up.
                    AsyncPhysicallyDown.Remove(rawKey);
                    AsyncLastReleaseTick[rawKey] = evTick;
                    // A real release ends any bridge for this key, so it is not restored into the
                    // masks again.
                    ReconnectedHoldKeysThisFrame.RemoveAll(k => k.key == rawKey);

                    if (!enabled || thresholdTicks <= 0)
                    {
                        AsyncLogicallyDown.Remove(rawKey);
                        keptEvents.Add(ev);
                        continue;
                    }

                    // The press for this key was dropped, so the release is hidden too and the key
                    // is taken out of the masks in case the game still has it.
                    if (!AsyncLogicallyDown.Remove(rawKey))
                    {
                        AsyncKeyCode ak = new AsyncKeyCode(rawKey, ev.Label);
                        AsyncInputManager.keyMask.Remove(ak);
                        AsyncInputManager.frameDependentKeyMask.Remove(ak);
                    }
                    else
                    {
                        keptEvents.Add(ev);
                    }
                }
                else
                {
                    keptEvents.Add(ev);
                }
            }
        }

        /// <summary>
        /// Rewrites the game's raw answer for a Unity key query. Down answers are blocked for
        /// chatter or hidden for hold bounces. Up answers are hidden when their press was blocked.
        /// Held answers are hidden unless the key is logically down. Nothing changes outside player
        /// control, when keyboard input is inactive, or when the threshold is 0.
        /// </summary>
        public static void FilterSyncKeyState(KeyCode key, ButtonState state, ref bool result)
        {
            if (!AntiChatterConfig.Enabled)
                return;

            if (RDInput.keyboardInput == null || !RDInput.keyboardInput.isActive)
                return;

            if (ADOBase.controller == null || ADOBase.controller.state != States.PlayerControl)
                return;

            long thresholdTicks = GetThresholdTicks();
            if (thresholdTicks <= 0) return;

            // Cache entries from older frames are simply overwritten below.
            int frame = Time.frameCount;
            if (SyncFrameCache.TryGetValue((key, state), out var cached) && cached.frame == frame)
            {
                result = cached.result;
                return;
            }

            long now = GetStopwatchTicks();
            bool syncActive = RDInput.keyboardInput == null || RDInput.keyboardInput.isActive;

            switch (state)
            {
                case ButtonState.Down:
                    // Only a press reported by the game is judged; a false result is left as it
                    // is.
                    if (result)
                    {
                        // A hidden bridged re-press still marks the key logically down, so the
                        // Held query keeps returning true and the hold appears uninterrupted.
                        if (AntiChatterConfig.HoldBounceProtection && IsSyncKeyInProtectedHold(key) && SyncLastReleaseTick.TryGetValue(key, out long holdUpTick))
                        {
                            long holdReleaseDelta = now - holdUpTick;
                            if (holdReleaseDelta >= 0 && holdReleaseDelta < thresholdTicks)
                            {
                                result = false;
                                SyncLogicallyDown.Add(key);
                                SyncLastReleaseTick.Remove(key);
                                ClearPendingEarlyReleaseForSyncKey(key);
                                if (syncActive) RecordBlocked(key.ToString(), holdReleaseDelta / (double)TicksPerMillisecond);
                                break;
                            }
                        }
                        // A blocked press clears the logical state, so the following Held and Up
                        // queries are hidden as well.
                        if (SyncLastValidPressTick.TryGetValue(key, out long lastValidPressTick))
                        {
                            long delta = now - lastValidPressTick;
                            if (delta >= 0 && delta < thresholdTicks)
                            {
                                result = false;
                                SyncLogicallyDown.Remove(key);
                                if (syncActive) RecordBlocked(key.ToString(), delta / (double)TicksPerMillisecond);
                                break;
                            }
                        }
                        // An accepted press restarts the chatter window and forgets the last
                        // release, so it cannot count as a bounce later.
                        SyncLastValidPressTick[key] = now;
                        SyncLogicallyDown.Add(key);
                        SyncLastReleaseTick.Remove(key);
                        ClearPendingEarlyReleaseForSyncKey(key);
                    }
                    break;
                case ButtonState.Up:
                    if (result)
                    {
                        // A release whose press was blocked is hidden; only a release of a
                        // logically down key records the tick that the bounce checks use.
                        if (!SyncLogicallyDown.Remove(key))
                        {
                            result = false;
                        }
                        else
                        {
                            SyncLastReleaseTick[key] = now;
                        }
                    }
                    break;
                case ButtonState.Held:
                    // A held key that was never logically accepted is hidden, except on the frame
                    // Unity reports it as newly pressed.
                    if (result && !SyncLogicallyDown.Contains(key) && !Input.GetKeyDown(key))
                    {
                        result = false;
                    }
                    break;
            }
            // The filtered result is what later queries in the same frame receive.
            SyncFrameCache[(key, state)] = (frame, result);
        }
    }
}
