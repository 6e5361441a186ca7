/*
 * Drives an offline render of the current level: StartRender checks for unsaved changes and opens
 * the config window, SetupGameScene loads the game scene, and Update configures it once loading
 * ends. Update then starts SetupPlay, which counts down, starts the encoder on a background thread
 * and advances the stage through Render to Capture. On each captured game frame, OnPostFrame
 * advances the audio mixer, throttles while ImageQueue is too full, maps the render frame to a
 * video frame and requests a capture. The render thread takes queued frames in key order and
 * passes each frame and its audio to the encoder. Update watches for failure and the end
 * condition, then StopFFmpeg either lets the thread finish or tears everything down at once; abort
 * flags, the queue and the output path are shared between the two threads.
 */
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using FFmpeg.AutoGen;
using HarmonyLib;
using MelonLoader;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Core.Data;
using ADOFAIRenderer.Data;
using ADOFAIRenderer.Patch.Engine;
using ADOFAIRenderer.UI;
using ADOFAIRenderer.UI.Window;
using ADOFAIRenderer.Util;
using ADOFAIRenderer.Util.Audio;
using ADOFAIRenderer.Util.FFmpeg;
using UnityEngine;
using UnityEngine.Rendering;
namespace ADOFAIRenderer.Core
{
    /// <summary>
    /// Single component whose Awake publishes it as Instance; static checks and the frame callbacks
    /// all go through that instance.
    /// </summary>
    internal class RenderManager : MonoBehaviour
    {
        /// <summary>
        /// Written with Interlocked on the render thread and read with Interlocked.Read in
        /// BuildResult.
        /// </summary>
        public long framesSent;
        /// <summary>
        /// Seconds left before capture begins; Update sets it to 3 and SetupPlay decrements it once
        /// per real second.
        /// </summary>
        public int countdown;
        /// <summary>
        /// Advanced by OnPreUpdate once the stage reaches Render and reset to 0 in SetupPlay;
        /// AudioTime is derived from it.
        /// </summary>
        public long frameCount;
        /// <summary>
        /// Set when the game scene is requested and cleared in StopFFmpeg.
        /// </summary>
        public bool skipPressToStart;
        /// <summary>
        /// Upper bound on queued frames; ComputeQueueFrameLimit also enforces a floor of 4.
        /// </summary>
        public const int MaxQueuedFrames = 64;
        /// <summary>
        /// Memory budget of 4 GiB for queued frames, divided by the frame size to get the frame
        /// limit.
        /// </summary>
        public const long MaxQueuedBytes = 4L * 1024 * 1024 * 1024;
        /// <summary>
        /// Longest single wait in the OnPostFrame throttle loop before it forces GPU readbacks to
        /// finish.
        /// </summary>
        private const int ThrottleWaitMilliseconds = 10;
        /// <summary>
        /// These three are read by the render thread without a lock; MarkCancelled, MarkFailed and
        /// ClearAbortState change them under _abortStateLock.
        /// </summary>
        private volatile bool _isRenderCancelled;
        private volatile bool _renderFailed;
        private volatile string _failureReason;
        private readonly Stopwatch _renderStopwatch = new Stopwatch();
        public static RenderManager Instance { get; private set; }
        /// <summary>
        /// The bool conversion uses Unity's object test, so a destroyed instance counts as absent.
        /// </summary>
        public static bool IsActive => Instance && Instance.stage >= RenderStage.Render;
        public static bool IsCapturingActive => Instance && Instance.stage >= RenderStage.Capture;
        public bool IsRenderCancelled => _isRenderCancelled;
        public bool IsRenderFailed => _renderFailed;
        public bool IsRenderAborted => _isRenderCancelled || _renderFailed;
        public string levelPath = "";
        private readonly object _abortStateLock = new object();
        /// <summary>
        /// A failure takes precedence: once a failure is recorded, a later cancel is ignored, so
        /// the failure reason survives.
        /// </summary>
        private void MarkCancelled()
        {
            lock (_abortStateLock)
            {
                if (_renderFailed)
                    return;
                _isRenderCancelled = true;
            }
        }
        /// <summary>
        /// The first cause wins; a second failure, or a failure after a cancel, is dropped, so
        /// these two methods never leave both flags set.
        /// </summary>
        private void MarkFailed(string reason)
        {
            lock (_abortStateLock)
            {
                if (_isRenderCancelled || _renderFailed)
                    return;
                _failureReason = reason;
                _renderFailed = true;
            }
        }
        /// <summary>
        /// Called before each new render thread starts so a previous abort does not stop it at
        /// once.
        /// </summary>
        private void ClearAbortState()
        {
            lock (_abortStateLock)
            {
                _isRenderCancelled = false;
                _renderFailed = false;
                _failureReason = null;
            }
        }
        /// <summary>
        /// The failure message wins over the cancel message because MarkCancelled never overrides a
        /// failure.
        /// </summary>
        private string BuildAbortMessage()
        {
            if (!IsRenderFailed)
                return "Rendering was cancelled by user.";

            return "Rendering failed: " + (_failureReason ?? "unknown error");
        }
        public RenderConfig Configuration;
        /// <summary>
        /// Compared with &lt; and &gt;= throughout, so its values act as ordered phases; dropping
        /// to None stops frame counting, capture and the throttle loop.
        /// </summary>
        public RenderStage stage;
        /// <summary>
        /// These bases are taken in SetupPlay just before capture starts; dspTimeBase is handed to
        /// the mixer with each BGM update.
        /// </summary>
        public double timeBase;
        public double unscaledTimeBase;
        public double dspTimeBase;
        public int frameCountBase;
        public OfflineAudioMixer AudioMixer { get; private set; }
        /// <summary>
        /// Render-time seconds derived from the frame counter and the render rate, not from the
        /// game clock.
        /// </summary>
        public double AudioTime => frameCount / Configuration.RenderFPS;
        private AudioSyncCalculator SyncCalculator { get; set; }
        private FrameReader _frameReader;
        private FrameHookPipeline _frameHookPipeline;
        /// <summary>
        /// Session hooks first, then global hooks; rebuilt only when
        /// RenderSession.GlobalHooksVersion changes.
        /// </summary>
        private readonly List<Action<FrameHookContext>> _activeHooksCache = new List<Action<FrameHookContext>>();
        /// <summary>
        /// -1 forces the next EnsureActiveHooksUpToDate call to rebuild the cache.
        /// </summary>
        private int _cachedGlobalHooksVersion = -1;
        private bool _hasActiveHooksCached;
        public bool HasActiveFrameHooks
        {
            get
            {
                EnsureActiveHooksUpToDate();
                return _hasActiveHooksCached;
            }
        }
        /// <summary>
        /// Compares the cached version with the global one; on a change it clears the list and
        /// refills it with session hooks and then global hooks, so the order is stable across
        /// rebuilds.
        /// </summary>
        private void EnsureActiveHooksUpToDate()
        {
            int version = RenderSession.GlobalHooksVersion;
            if (_cachedGlobalHooksVersion == version)
                return;

            _cachedGlobalHooksVersion = version;
            _activeHooksCache.Clear();
            if (RenderContext.SessionFrameHooks.Count > 0)
                _activeHooksCache.AddRange(RenderContext.SessionFrameHooks);
            RenderSession.CopyGlobalFrameHooksTo(_activeHooksCache);
            _hasActiveHooksCached = _activeHooksCache.Count > 0;
        }
        /// <summary>
        /// Returns the shared cached list itself, not a copy.
        /// </summary>
        private List<Action<FrameHookContext>> GetActiveFrameHooks()
        {
            EnsureActiveHooksUpToDate();
            return _activeHooksCache;
        }
        /// <summary>
        /// Disposes the pipeline and forces a rebuild on next use; called on every teardown path.
        /// </summary>
        private void ResetFrameHookState()
        {
            _frameHookPipeline?.Dispose();
            _frameHookPipeline = null;
            _activeHooksCache.Clear();
            _cachedGlobalHooksVersion = -1;
            _hasActiveHooksCached = false;
        }
        /// <summary>
        /// Recomputed for every captured frame from the texture size.
        /// </summary>
        public int QueueFrameLimit { get; private set; } = MaxQueuedFrames;
        /// <summary>
        /// Index of the next game frame to reach the capture step; it increases even for frames
        /// that do not become video frames.
        /// </summary>
        public long frameCountForVideo;
        public int readbackFailureCount;
        /// <summary>
        /// Counts throttle episodes, not individual waits: it rises only when isThrottling switches
        /// from false to true.
        /// </summary>
        public int throttleCount;
        public bool isThrottling;
        /// <summary>
        /// A frame holds either a managed buffer rented from ArrayPool, which is returned after
        /// sending, or a native pointer whose ReadbackState is recycled to the frame reader.
        /// </summary>
        internal struct CapturedFrame
        {
            public IntPtr NativePointer;
            public int Length;
            public byte[] ManagedBuffer;
            public ReadbackRequestState ReadbackState;
            public bool IsColorConverted;
            public bool FlipVertically;
        }
        /// <summary>
        /// Sorted by frame index so the render thread can take the smallest key; every access locks
        /// on the list itself.
        /// </summary>
        internal SortedList<long, CapturedFrame> ImageQueue = new SortedList<long, CapturedFrame>();
        /// <summary>
        /// Used only on the main thread to drop render frames that map to a video frame already
        /// requested.
        /// </summary>
        public long lastVideoFrameIndex = -1;
        /// <summary>
        /// Published with Volatile.Write so the render thread can tell when every requested frame
        /// has been encoded.
        /// </summary>
        public long lastRequestedVideoFrameIndex = -1;
        /// <summary>
        /// Set by StopFFmpeg to wake the render thread, which otherwise polls every 50 ms.
        /// </summary>
        internal AutoResetEvent FrameAvailableEvent = new AutoResetEvent(false);
        /// <summary>
        /// Set by the render thread on each dequeue so a throttled OnPostFrame can resume early.
        /// </summary>
        internal AutoResetEvent FrameDequeuedEvent = new AutoResetEvent(false);
        /// <summary>
        /// frameCount when the end condition was first seen; -1 means not yet seen.
        /// </summary>
        public long endFrame = -1;
        public Thread RenderThread;
        /// <summary>
        /// Key the render thread expects next; frames must arrive with consecutive keys starting
        /// from it.
        /// </summary>
        public long passCount = 0L;
        /// <summary>
        /// Set by StopFFmpeg; the render loop exits only after this and once every requested frame
        /// is encoded.
        /// </summary>
        public volatile bool endRequested = false;
        /// <summary>
        /// Set by the render thread only after the encoder ended and was disposed without an abort.
        /// </summary>
        public volatile bool endSuccessful = false;
        private IRenderEncoder _activeEncoder;
        /// <summary>
        /// Every encoder created and not yet unregistered, so cleanup can dispose them even if
        /// _activeEncoder has been cleared.
        /// </summary>
        private readonly List<IRenderEncoder> _allEncoderInstances = new List<IRenderEncoder>();
        private int _originalInputOffset;
        private GameObject _debugMonitorObj;
        private GameObject _escapeHandlerObj;
        internal string CurrentOutPath;
        /// <summary>
        /// Output that would be left half-written; cleared once the encoder ends normally so the
        /// finished file is kept.
        /// </summary>
        private string _incompleteOutputPath;
        /// <summary>
        /// True only if this render created the sequence directory, so an existing directory is
        /// never removed.
        /// </summary>
        private volatile bool _incompleteOutputDirCreated;
        private void Awake() => Instance = this;
        private void OnDestroy() => CleanUpActiveRender();
        /// <summary>
        /// Set by SetupGameScene; Update waits for the scene to finish loading, then runs its
        /// one-time setup and clears it.
        /// </summary>
        private bool _renderSetup = false;
        /// <summary>
        /// Dropping the stage to None makes OnPreUpdate, OnPostFrame and Update stop treating the
        /// game as rendering.
        /// </summary>
        public void ResetRenderState(bool success)
        {
            if (success)
                _isRenderCancelled = false;
            else
                MarkCancelled();

            stage = RenderStage.None;
        }
        /// <summary>
        /// Called from OnDestroy. It marks an unfinished render as failed, waits briefly for the
        /// render thread, releases every encoder created, then deletes unfinished output.
        /// </summary>
        public void CleanUpActiveRender()
        {
            if (stage != RenderStage.None)
                MarkFailed("the game exited or RenderManager was destroyed during rendering.");

            ResetRenderState(false);
            // A bounded wait of 200 ms; the abort flag set just above makes the encode loop return
            // on its next check.
            if (RenderThread != null && RenderThread.IsAlive)
                RenderThread.Join(200);
            AudioSpectrumGenerator.Clear();
            AudioMixer?.Dispose();
            AudioMixer = null;
            ResetFrameHookState();
            // Read once: the render thread clears the field when it unregisters its encoder.
            IRenderEncoder activeEncoder = _activeEncoder;
            if (activeEncoder != null)
            {
                Melon<RenderMod>.Logger.Msg("Game exit or RenderManager destruction detected: Disposing encoder resources.");
                activeEncoder.Dispose();
                _activeEncoder = null;
            }
            lock (_allEncoderInstances)
            {
                if (_allEncoderInstances.Count > 0)
                {
                    Melon<RenderMod>.Logger.Msg($"Game exit detected: Cleaning up and disposing all created encoder instances ({_allEncoderInstances.Count}).");
                    foreach (var enc in _allEncoderInstances)
                    {
                        // Errors are swallowed so one failing encoder does not stop the rest from
                        // being disposed.
                        try { enc.Dispose(); } catch { }
                    }
                    _allEncoderInstances.Clear();
                }
            }
            DeleteIncompleteOutputFile();
        }
        /// <summary>
        /// Interlocked.Exchange makes cleanup one-shot: only the first caller gets the path.
        /// Returns true only when a file or directory was actually deleted.
        /// </summary>
        private bool DeleteIncompleteOutputFile()
        {
            string outputPath = Interlocked.Exchange(ref _incompleteOutputPath, null);
            bool directoryCreatedByRender = _incompleteOutputDirCreated;
            _incompleteOutputDirCreated = false;
            if (string.IsNullOrEmpty(outputPath))
                return false;

            if (File.Exists(outputPath))
            {
                try
                {
                    File.Delete(outputPath);
                    Melon<RenderMod>.Logger.Msg($"[File Cleanup] Deleted incomplete video: {outputPath}");
                    return true;
                }
                catch (Exception ex)
                {
                    Melon<RenderMod>.Logger.Error($"[File Cleanup] Failed to delete incomplete video: {ex.Message}");
                    return false;
                }
            }

            // A sequence directory is removed recursively, and only when this render created it.
            if (Directory.Exists(outputPath) && directoryCreatedByRender)
            {
                try
                {
                    Directory.Delete(outputPath, true);
                    Melon<RenderMod>.Logger.Msg($"[File Cleanup] Deleted incomplete sequence directory: {outputPath}");
                    return true;
                }
                catch (Exception ex)
                {
                    Melon<RenderMod>.Logger.Error($"[File Cleanup] Failed to delete incomplete sequence directory: {ex.Message}");
                    return false;
                }
            }

            return false;
        }
        /// <summary>
        /// Per-frame driver: one-time scene setup after loading, then a watchdog on the render
        /// thread, failure detection and the end condition.
        /// </summary>
        private void Update()
        {
            // Repeated every frame while setup is pending so the difficulty UI stays hidden
            // through the scene load.
            if (_renderSetup && ADOBase.lm)
                ADOBase.lm.hideDifficultyUI = true;

            if (_renderSetup && scnGame.instance && !scnGame.instance.isLoading)
            {
                _renderSetup = false;
                scrCamera.instance.forceRTCam = true;
                if (!scrCamera.instance.gameObject.GetComponent<PostRenderHook>())
                    scrCamera.instance.gameObject.AddComponent<PostRenderHook>();
                // The player's input offset is saved and zeroed for the render, and
                // RestoreRenderEnvironment puts it back.
                _originalInputOffset = scrConductor.currentPreset.inputOffset;
                scrConductor.currentPreset.inputOffset = 0;
                RDC.auto = RenderContext.Auto;
                AccessTools.Field(typeof(scrController), "disableCongratsMessage").SetValue(scrController.instance, true);
                if (scrController.instance)
                {
                    scrController.instance.noFail = true;
                    scrController.instance.noFailInfiniteMargin = true;
                }
                stage = RenderStage.OnScene;
                countdown = 3;
                endFrame = -1;
                if (!_escapeHandlerObj)
                {
                    _escapeHandlerObj = new GameObject("EscapeHandlerCanvas");
                    _escapeHandlerObj.AddComponent<EscapeHandlerUI>();
                    UnityEngine.Object.DontDestroyOnLoad(_escapeHandlerObj);
                }
                // Fixes the game-time step per frame regardless of wall time; at a RenderFPS of 60
                // each frame advances 1/60 ≈ 0.0167 s.
                Time.captureDeltaTime = (float)(1.0 / Configuration.RenderFPS);
                scrController.instance.StartCoroutine(SetupPlay());
            }
            if (Instance.stage < RenderStage.Render)
                return;
            // During capture a dead render thread means frames can no longer be encoded, so the
            // render is failed and cancelled.
            if (stage >= RenderStage.Capture)
            {
                var renderThread = RenderThread;
                if (renderThread == null || !renderThread.IsAlive)
                {
                    MarkFailed("the render thread terminated unexpectedly.");
                    CancelRender();
                    return;
                }
            }
            // A level failure or a lost controller ends the render as failed and returns to the
            // editor.
            if (!scrController.instance || scrController.instance.state == States.Fail || scrController.instance.state == States.Fail2)
            {
                MarkFailed("the level failed or the game controller was lost during rendering.");
                ResetRenderState(false);
                StopFFmpeg(false);
                EndRender();
                return;
            }
            // The end condition starts a delay, counted in render frames, before the render stops.
            // With DelayAfterEnd 2.5 and RenderFPS 60, the delay is ceil(150) = 150 frames: Update
            // returns until frameCount − endFrame reaches 150, then stops the encoder with
            // success.
            if (RenderContext.EndCondition())
            {
                if (endFrame == -1)
                    endFrame = frameCount;
                long endDelayFrames = (long)Math.Ceiling(Configuration.DelayAfterEnd * Configuration.RenderFPS);
                if (frameCount - endFrame < endDelayFrames)
                    return;
                // The stage drops to None here, so later Update calls return early at the stage
                // check.
                ResetRenderState(true);
                StopFFmpeg(true);
            }
        }
        /// <summary>
        /// Called once per game frame; counting starts at Render, before capture, and is reset in
        /// SetupPlay.
        /// </summary>
        public void OnPreUpdate()
        {
            if (Instance.stage < RenderStage.Render)
                return;
            frameCount++;
        }
        public void OnLastUpdate()
        {
            if (Instance.stage < RenderStage.OnScene)
                return;
            // With NonTile set, hold meshes are turned off on every frame, since the game may turn
            // them back on.
            if (Configuration.AdvancedConfig.NonTile)
            {
                RefreshHoldFloors();
                foreach (var floor in _holdFloors)
                {
                    if (!floor || !floor.holdRenderer) continue;
                    var mesh = floor.holdRenderer.m_meshRenderer;
                    if (mesh && mesh.enabled)
                        mesh.enabled = false;
                }
            }
            TriggerOnLastUpdate();
        }
        private readonly List<scrFloor> _holdFloors = new List<scrFloor>();
        private int _holdFloorsSourceCount = -1;
        /// <summary>
        /// Rebuilt only when the floor list instance or its count changes; the same list with the
        /// same count reuses the cache.
        /// </summary>
        private void RefreshHoldFloors()
        {
            var source = scrLevelMaker.instance.listFloors;
            if (ReferenceEquals(source, _holdFloorsSource) && source.Count == _holdFloorsSourceCount) return;
            _holdFloors.Clear();
            foreach (var floor in source)
                if (floor && floor.holdRenderer) _holdFloors.Add(floor);
            _holdFloorsSource = source;
            _holdFloorsSourceCount = source.Count;
        }
        private List<scrFloor> _holdFloorsSource;
        /// <summary>
        /// Frame size comes from the reader, else width × height × 4. At 1920×1080 that is
        /// 8,294,400 bytes, so 4 GiB allows about 517 frames, capped to 64; at 7680×4320
        /// (132,710,400 bytes) it allows 32. A result below 4 is raised to 4, and a non-positive
        /// size gives 64.
        /// </summary>
        private int ComputeQueueFrameLimit(RenderTexture texture)
        {
            long frameBytes = _frameReader?.GetFrameBufferBytes(texture.width, texture.height)
                ?? (long)texture.width * texture.height * 4;
            if (frameBytes <= 0) return MaxQueuedFrames;
            return (int)Math.Min(MaxQueuedFrames, Math.Max(4, MaxQueuedBytes / frameBytes));

        }
        public void OnPostFrame(RenderTexture texture)
        {
            if (Instance.stage < RenderStage.Capture)
                return;
            // Audio is committed up to the end of the current frame before the texture check, so
            // sound keeps pace even on frames with no texture.
            if (AudioMixer != null)
            {
                AudioMixer.UpdateBGM(AudioTime, dspTimeBase);
                AudioMixer.Commit((frameCount + 1) / Configuration.RenderFPS);
                EffectSource.DeactivateMappedSources(AudioMixer);
            }

            if (!texture) return;

            isThrottling = false;
            // The loop below continues while the queue holds more than the limit, so it can reach
            // limit + 1 entries.
            int queueFrameLimit = QueueFrameLimit = ComputeQueueFrameLimit(texture);
            // Producer-consumer sync.
            while (Instance.stage >= RenderStage.Capture)
            {
                // Leaves without capturing if the render thread is gone; the Update watchdog then
                // fails the render.
                Thread renderThread = RenderThread;
                if (renderThread == null || !renderThread.IsAlive)
                {
                    isThrottling = false;
                    return;
                }

                int queuedFrames;
                lock (ImageQueue) queuedFrames = ImageQueue.Count;
                if (queuedFrames <= queueFrameLimit)
                    break;

                if (!isThrottling)
                {
                    isThrottling = true;
                    throttleCount++;
                }

                // If no frame is taken within 10 ms, all pending GPU readbacks are forced to
                // finish so the queue can fill and drain.
                if (!FrameDequeuedEvent.WaitOne(ThrottleWaitMilliseconds))
                    AsyncGPUReadback.WaitAllRequests();

            }
            isThrottling = false;
            // Maps render frames to video frames. With RenderFPS 120 and VideoFPS 60, render
            // frames 0, 1, 2, 3 give video frames 0, 0, 1, 1, so only the first render frame of
            // each pair is captured. VideoFPS above RenderFPS is clamped, giving one video frame
            // per render frame.
            long renderFrameIndex = frameCountForVideo++;
            double renderFPS = Configuration.RenderFPS;
            double videoFPS = Math.Min(Configuration.VideoFPS, renderFPS);
            long videoFrameIndex = (long)(((renderFrameIndex) * videoFPS) / renderFPS);
            if (videoFrameIndex <= lastVideoFrameIndex)
                return;

            lastVideoFrameIndex = videoFrameIndex;
            // Published for ShouldStopEncodeLoop on the render thread.
            Volatile.Write(ref lastRequestedVideoFrameIndex, videoFrameIndex);
            RenderTexture frameToCapture = texture;
            // If the pipeline returns null, the unmodified texture is captured.
            if (HasActiveFrameHooks && _frameHookPipeline != null)
            {
                double videoTime = videoFPS > 0 ? videoFrameIndex / videoFPS : 0.0;
                frameToCapture = _frameHookPipeline.Process(
                    texture, videoFrameIndex, renderFrameIndex, videoTime,
                    renderFPS, videoFPS, GetActiveFrameHooks()) ?? texture;
            }
            // The capture is keyed by the video frame index, the same key the render thread
            // follows with passCount.
            _frameReader?.RequestFrameCapture(frameToCapture, videoFrameIndex);

        }
        /// <summary>
        /// Finds the editor's TryApplicationQuit by reflection; without it or an editor, nothing
        /// happens, and an unsaved level sends the player to the menu instead.
        /// </summary>
        public static void StartRender()
        {
            var targetMethod = typeof(scnEditor).GetMethod(
                "TryApplicationQuit",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            if (targetMethod == null || !scnEditor.instance)
                return;

            if (RDEditorUtils.IsNullOrEmpty(ADOBase.levelPath))
            {
                scnEditor.instance.TryQuitToMenu();
                return;
            }

            if (Instance)
                Instance.levelPath = ADOBase.levelPath;

            scnEditor.instance.CheckUnsavedChanges(
                new Action(() =>
                {
                    // A delegate built from the same target and method compares equal, so this
                    // removes the editor's existing quit handler before the config window opens.
                    Application.wantsToQuit -= (Func<bool>)Delegate.CreateDelegate(
                        typeof(Func<bool>),
                        scnEditor.instance,
                        targetMethod);
                    RenderConfigWindow.CreateWindow();
                }),
                false
            );
        }
        public void SetupCaptureDirectory() => FileUtil.CreateDirectory(GlobalSettings.EffectiveOutputDirectory);
        /// <summary>
        /// Sets the game up to load this one level from its first checkpoint at normal speed, seeds
        /// the random generator if configured, then leaves the rest to Update.
        /// </summary>
        public void SetupGameScene()
        {
            GCS.customLevelPaths = new[] { levelPath };
            GCS.checkpointNum = 0;
            GCS.customLevelId = "";
            GCS.nextSpeedRun = 1f;
            GCS.customLevelIndex = 0;
            if (Configuration.AdvancedConfig.RandomSeed.HasValue)
                UnityEngine.Random.InitState(Configuration.AdvancedConfig.RandomSeed.Value);
            ADOBase.loader.LoadSceneWithTransition(WipeDirection.Right, "scnGame");
            skipPressToStart = true;
            _renderSetup = true;
        }
        /// <summary>
        /// Runs as a coroutine on the controller: countdown, encoder start, then the stage steps
        /// Render and Capture.
        /// </summary>
        private IEnumerator SetupPlay()
        {
            // If the chosen sample rate is not supported by the audio codec matched to the video
            // codec, it falls back to 48000.
            if (Configuration.AudioConfig.RenderAudio && !CodecUtil.AvailableSampleRate[CodecUtil.AudioCodecMatch[Configuration.VideoConfig.Codec]].Contains(Configuration.AudioConfig.AudioSampleRate))
                Configuration.AudioConfig.AudioSampleRate = 48000;
            while (countdown > 0)
            {
                yield return new WaitForSecondsRealtime(1f);
                countdown--;
            }
            // A cancel during the countdown resets the stage, and the coroutine then stops without
            // starting anything.
            if (stage != RenderStage.OnScene)
                yield break;
            if (Configuration.AdvancedConfig.DisableTileCulling && scrLevelMaker.instance)
            {
                var floors = scrLevelMaker.instance.listFloors;
                foreach (var floor in floors)
                {
                    if (floor)
                        floor.enabled = true;
                }
            }

            // Counters and time bases are taken here so that capture-time values are measured from
            // the start of this render.
            frameCount = 0;
            framesSent = 0;
            throttleCount = 0;
            _renderStopwatch.Restart();
            timeBase = Time.timeAsDouble;
            unscaledTimeBase = Time.unscaledTimeAsDouble;
            dspTimeBase = AudioSettings.dspTime;
            frameCountBase = Time.frameCount;
            // A new reader and a new hook pipeline are created for each render; the version of -1
            // forces the hook list to rebuild.
            _frameReader?.Dispose();
            _frameReader = null;
            _frameHookPipeline?.Dispose();
            _frameHookPipeline = new FrameHookPipeline();
            _cachedGlobalHooksVersion = -1;
            EnsureActiveHooksUpToDate();
            try
            {
                StartFFmpegThread();
                // The reader uses the encoder's pixel format, with YUV420P as the fallback when no
                // encoder is registered.
                _frameReader = _activeEncoder != null
                    ? new FrameReader(_activeEncoder.SelectedPixelFormat)
                    : new FrameReader(AVPixelFormat.AV_PIX_FMT_YUV420P);
            }
            catch (Exception e)
            {
                Melon<RenderMod>.Logger.Error($"Encoder initialization error: {e}");
                MarkFailed("failed to initialize the video encoder: " + e.Message);
                ResetRenderState(false);
                StopFFmpeg(false);
                RestoreRenderEnvironment();
                CommonWarningDialogUI.ShowDialog(
                    "Encoder Error",
                    $"Failed to initialize video encoder.\nError: {e.Message}",
                    new DialogButton("OK", () =>
                    {
                        ADOBase.loader.LoadSceneWithTransition(WipeDirection.Right, "scnEditor");
                        Cursor.visible = true;
                    })
                );
                yield break;
            }

            // From here OnPreUpdate counts frames, but nothing is captured until the stage becomes
            // Capture.
            Instance.stage = RenderStage.Render;
            scrController.instance.paused = scrController.instance.audioPaused = false;
            scrController.instance.levelWasSkipped = true;
            // Without a conductor song the coroutine stops here, leaving the stage at Render.
            if (!scrConductor.instance || !scrConductor.instance.song)
                yield break;
            if (Configuration.AudioConfig.RenderAudio)
            {
                AudioMixer = new OfflineAudioMixer(Configuration.AudioConfig.AudioChannels, Configuration.AudioConfig.AudioSampleRate);
                AudioMixer.InitializeBGM(scrConductor.instance.song.clip);
                double videoFPS = Math.Min(Configuration.VideoFPS, Configuration.RenderFPS);
                // Sample counts are worked out per video frame because the render thread writes
                // one audio block after each encoded frame.
                SyncCalculator = new AudioSyncCalculator(Configuration.AudioConfig.AudioSampleRate, videoFPS);
            }
            if (Configuration.AdvancedConfig.ProcessAudio)
                AudioSpectrumGenerator.Initialize(scrConductor.instance.song.clip, AudioMixer);
            // The clip is detached from the game's song source; from here music comes from the
            // mixer instead.
            scrConductor.instance.song.clip = null;
            scrConductor.instance.song.time = -1000f;
            // From here every frame is captured, with the clocks and sounds of the render.
            Instance.stage = RenderStage.Capture;
        }
        /// <summary>
        /// Resets queue and end state, picks the output path, builds and starts the encoder, and
        /// then starts the render thread; must run on the main thread before capture.
        /// </summary>
        private void StartFFmpegThread()
        {
            if (!_debugMonitorObj)
            {
                _debugMonitorObj = new GameObject("DebugMonitorCanvas");
                _debugMonitorObj.AddComponent<DebugMonitorUI>();
                UnityEngine.Object.DontDestroyOnLoad(_debugMonitorObj);
            }

            lock (ImageQueue) ImageQueue.Clear();
            passCount = 0;
            ClearAbortState();
            frameCountForVideo = 0;
            lastVideoFrameIndex = -1;
            Volatile.Write(ref lastRequestedVideoFrameIndex, -1L);
            endRequested = false;
            endSuccessful = false;
            FrameAvailableEvent.Reset();
            FrameDequeuedEvent.Reset();
            double renderFPS = Configuration.RenderFPS;
            double videoFPS = Configuration.VideoFPS;
            DateTime now = DateTime.Now;
            bool isPngMode = (Configuration.OutputMode == RenderConfig.RenderOutputMode.PNGSequence);
            // An explicit path is used as given, but in PNG mode a video extension is turned into
            // a directory beside it, so renders/clip.mp4 becomes renders/clip.
            if (RenderContext.OutputPath != null)
            {
                string requestedExtension = Path.GetExtension(RenderContext.OutputPath);
                bool hasVideoExtension =
                    requestedExtension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                    requestedExtension.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
                    requestedExtension.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
                    requestedExtension.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
                    requestedExtension.Equals(".avi", StringComparison.OrdinalIgnoreCase);
                CurrentOutPath = isPngMode && hasVideoExtension
                    ? Path.Combine(Path.GetDirectoryName(RenderContext.OutputPath) ?? GlobalSettings.EffectiveOutputDirectory,
                        Path.GetFileNameWithoutExtension(RenderContext.OutputPath))
                    : RenderContext.OutputPath;
            }
            else
            {
                // Without an explicit path, the name comes from the configured format and is made
                // unique in the output directory.
                string outputFileName = RenderFileNameUtil.FormatFileName(
                    GlobalSettings.EffectiveFileNameFormat,
                    now,
                    Configuration,
                    GlobalSettings.Current.LastPresetName,
                    levelPath);
                CurrentOutPath = isPngMode
                    ? RenderFileNameUtil.GetUniqueDirectoryPath(GlobalSettings.EffectiveOutputDirectory, outputFileName)
                    : RenderFileNameUtil.GetUniqueFilePath(
                        GlobalSettings.EffectiveOutputDirectory,
                        outputFileName,
                        Configuration.AdvancedConfig.FileExtension);
            }

            IRenderEncoder encoder = null;
            try
            {
                double actualVideoFPS = Math.Min(videoFPS, renderFPS);
                var audioCodecId = CodecUtil.AudioCodecMatch[Configuration.VideoConfig.Codec];
                // Null when audio is off.
                var audioSettings = Configuration.AudioConfig.RenderAudio ? new FFmpegNativeEncoder.AudioSettings
                {
                    SampleRate = Configuration.AudioConfig.AudioSampleRate,
                    Channels = Configuration.AudioConfig.AudioChannels,
                    InputSampleFormat = AVSampleFormat.AV_SAMPLE_FMT_FLT,
                    AudioCodecId = audioCodecId,
                    Bitrate = Configuration.AudioConfig.AudioBitrate
                } : default(FFmpegNativeEncoder.AudioSettings?);
                if (isPngMode)
                {
                    encoder = new PNGSequenceEncoder(new PNGSequenceEncoder.EncoderSettings
                    {
                        Width = Configuration.RenderWidth,
                        Height = Configuration.RenderHeight,
                        PixelFormat = AVPixelFormat.AV_PIX_FMT_RGB24,
                        Audio = audioSettings
                    });
                }
                else
                {
                    encoder = new FFmpegNativeEncoder(new FFmpegNativeEncoder.EncoderSettings
                    {
                        Width = Configuration.RenderWidth,
                        Height = Configuration.RenderHeight,
                        FPS = actualVideoFPS,
                        Codec = Configuration.VideoConfig.Codec,
                        Mode = Configuration.VideoConfig.RateControlMode,
                        QualityValue = Configuration.VideoConfig.QP,
                        TargetBitrate = Configuration.VideoConfig.Bitrate,
                        MaxBitrate = Configuration.VideoConfig.MaxBitrate,
                        GopSize = Configuration.VideoConfig.KeyframeInterval,
                        ForceSoftware = Configuration.VideoConfig.ForceSoftwareEncoder,
                        Audio = audioSettings
                    });
                }
                _activeEncoder = encoder;
                lock (_allEncoderInstances) _allEncoderInstances.Add(encoder);
                // Record only output we create, then publish the path so cleanup sees a complete state.
                bool createsSequenceDirectory = isPngMode && !Directory.Exists(CurrentOutPath);
                _incompleteOutputDirCreated = createsSequenceDirectory;
                Volatile.Write(ref _incompleteOutputPath, CurrentOutPath);
                encoder.Start(CurrentOutPath);
            }
            catch (Exception)
            {
                if (encoder != null)
                {
                    lock (_allEncoderInstances) _allEncoderInstances.Remove(encoder);
                    encoder.Dispose();
                }
                _activeEncoder = null;
                throw;
            }

            // The lambda captures this local, so the thread keeps its encoder even after
            // _activeEncoder is cleared.
            IRenderEncoder activeEncoder = encoder;
            // Background, so it does not keep the process alive on exit.
            RenderThread = new Thread(() => RunRenderThread(activeEncoder))
            {
                IsBackground = true,
                Priority = System.Threading.ThreadPriority.AboveNormal,
            };
            RenderThread.Start();
        }
        /// <summary>
        /// Finalises the file only when not aborted, and clears the incomplete path so cleanup
        /// keeps it. endSuccessful is set last, after disposal, so StopRenderCoroutine proceeds
        /// only once the encoder is released.
        /// </summary>
        private void RunRenderThread(IRenderEncoder encoder)
        {
            try
            {
                EncodeQueuedFrames(encoder);
                if (!IsRenderAborted)
                {
                    encoder.End();
                    Interlocked.Exchange(ref _incompleteOutputPath, null);
                }
                encoder.Dispose();
                UnregisterEncoder(encoder);
                endSuccessful = !IsRenderAborted;
            }
            catch (OperationCanceledException) when (IsRenderAborted)
            {
                Melon<RenderMod>.Logger.Msg("Render thread stopped: the render was aborted.");
                DisposeEncoderAfterStop(encoder);
            }
            catch (Exception e)
            {
                Melon<RenderMod>.Logger.Error($"FFmpeg rendering thread error: {e}");
                MarkFailed("encoder thread error. See the log for details.");
                DisposeEncoderAfterStop(encoder);
            }
        }
        private void DisposeEncoderAfterStop(IRenderEncoder encoder)
        {
            try { encoder.Dispose(); }
            catch (Exception disposeError)
            {
                Melon<RenderMod>.Logger.Error("Encoder dispose after the render thread stopped also failed: " + disposeError.Message);
            }
            UnregisterEncoder(encoder);
        }
        /// <summary>
        /// Consumer loop: drains frames in order, otherwise checks for stop, and waits up to 50 ms
        /// for a new frame.
        /// </summary>
        private void EncodeQueuedFrames(IRenderEncoder encoder)
        {
            while (true)
            {
                if (IsRenderAborted)
                    return;

                if (TryDequeueNextFrame(out CapturedFrame currentFrame))
                {
                    // Signalled before encoding so a throttled main thread can resume while this
                    // frame is being sent.
                    FrameDequeuedEvent.Set();
                    SendVideoFrame(encoder, currentFrame);
                    WriteAudioForFrame(encoder);
                    continue;
                }

                if (ShouldStopEncodeLoop())
                    return;

                FrameAvailableEvent.WaitOne(50);
            }
        }
        /// <summary>
        /// Frames leave in strict key order: a missing key blocks the queue during capture. Once
        /// the stage is below Capture, gaps are skipped: with passCount 10, keys {12, 13} and stage
        /// None, passCount jumps to 12 and frame 12 is taken.
        /// </summary>
        private bool TryDequeueNextFrame(out CapturedFrame frame)
        {
            frame = default;
            lock (ImageQueue)
            {
                if (ImageQueue.Count == 0)
                    return false;

                long minKey = ImageQueue.Keys[0];
                if (minKey > passCount && Instance.stage < RenderStage.Capture)
                    passCount = minKey;

                if (minKey != passCount)
                    return false;

                frame = ImageQueue[minKey];
                ImageQueue.RemoveAt(0);
                passCount++;
                return true;
            }
        }
        /// <summary>
        /// Managed buffers go back to ArrayPool after sending, and native frames hand their
        /// readback state back to the reader; empty frames are dropped without counting.
        /// </summary>
        private void SendVideoFrame(IRenderEncoder encoder, in CapturedFrame frame)
        {
            if (frame.ManagedBuffer != null)
            {
                if (frame.ManagedBuffer.Length == 0)
                    return;

                encoder.SendDataFromBuffer(frame.ManagedBuffer, frame.Length, frame.IsColorConverted, frame.FlipVertically);
                Interlocked.Increment(ref framesSent);
                ArrayPool<byte>.Shared.Return(frame.ManagedBuffer);
                return;
            }

            if (frame.NativePointer == IntPtr.Zero || frame.Length <= 0)
                return;

            encoder.SendDataFromNativeBuffer(frame.NativePointer, frame.Length, frame.IsColorConverted, frame.FlipVertically);
            Interlocked.Increment(ref framesSent);
            if (frame.ReadbackState != null)
                _frameReader?.RecycleState(frame.ReadbackState);
        }
        /// <summary>
        /// Writes one audio block per video frame, with the sample count taken from SyncCalculator.
        /// A pooled array may be longer than needed; only frameSamples are passed to the encoder.
        /// </summary>
        private void WriteAudioForFrame(IRenderEncoder encoder)
        {
            if (!Configuration.AudioConfig.RenderAudio || SyncCalculator == null)
                return;

            int channels = Configuration.AudioConfig.AudioChannels;
            int frameSamples = SyncCalculator.GetNextFrameSamples();
            float[] audioBuffer = ArrayPool<float>.Shared.Rent(frameSamples * channels);

            try
            {
                AudioMixer?.GenerateAudioForFrame(audioBuffer, frameSamples);
                encoder.WriteAudioSamples(audioBuffer, frameSamples);
            }
            finally
            {
                ArrayPool<float>.Shared.Return(audioBuffer);
            }
        }
        /// <summary>
        /// Stops once an end is requested and passCount has passed the last requested index; if 299
        /// was requested last, the loop ends after frame 299 is sent and passCount reaches 300.
        /// </summary>
        private bool ShouldStopEncodeLoop()
        {
            if (IsRenderAborted)
                return true;

            return endRequested && passCount > Volatile.Read(ref lastRequestedVideoFrameIndex);
        }
        /// <summary>
        /// Clears _activeEncoder even if it points at a different instance.
        /// </summary>
        private void UnregisterEncoder(IRenderEncoder encoder)
        {
            lock (_allEncoderInstances)
            {
                _allEncoderInstances.Remove(encoder);
            }
            _activeEncoder = null;
        }
        /// <summary>
        /// Cancels and returns to the editor; StopFFmpeg(false) does not leave the scene itself.
        /// </summary>
        public void CancelRender()
        {
            ResetRenderState(false);
            StopFFmpeg(false);
            EndRender();
        }
        /// <summary>
        /// Shared stop path. On success the thread drains the queue and a coroutine waits for it;
        /// on failure the thread is given up to 2 s, then the encoder, queue, reader, hooks and
        /// game settings are torn down here and the result is reported.
        /// </summary>
        private void StopFFmpeg(bool success)
        {
            endRequested = true;
            if (!success)
                MarkCancelled();

            if (success)
                AudioMixer?.Complete();
            else
                AudioMixer?.Cancel();

            // Wakes the render thread so it sees endRequested or the abort flag without waiting
            // out its 50 ms poll.
            FrameAvailableEvent.Set();
            skipPressToStart = false;
            _renderSetup = false;
            if (_escapeHandlerObj)
            {
                UnityEngine.Object.Destroy(_escapeHandlerObj);
                _escapeHandlerObj = null;
            }
            if (success)
            {
                StartCoroutine(StopRenderCoroutine());
            }
            else
            {
                string abortLabel = IsRenderFailed
                    ? "FAILED (" + _failureReason + ")"
                    : "CANCELLED";
                Melon<RenderMod>.Logger.Error("Rendering " + abortLabel + ". Safely cleaning up state and resources.");
                Thread renderThread = RenderThread;
                if (renderThread != null && renderThread.IsAlive)
                    renderThread.Join(2000);

                // Read once: the render thread clears the field when it unregisters its encoder.
                IRenderEncoder activeEncoder = _activeEncoder;
                if (activeEncoder != null)
                {
                    activeEncoder.Dispose();
                    _activeEncoder = null;
                }

                // Pooled buffers and readback states of frames never sent are returned before the
                // queue is cleared.
                lock (ImageQueue)
                {
                    foreach (var frame in ImageQueue.Values)
                    {
                        if (frame.ManagedBuffer != null && frame.ManagedBuffer.Length > 0)
                            ArrayPool<byte>.Shared.Return(frame.ManagedBuffer);
                        if (frame.ReadbackState != null)
                            _frameReader?.RecycleState(frame.ReadbackState);
                    }
                    ImageQueue.Clear();
                }

                _frameReader?.Dispose();
                ResetFrameHookState();
                if (_debugMonitorObj)
                {
                    UnityEngine.Object.Destroy(_debugMonitorObj);
                    _debugMonitorObj = null;
                }
                if (scrCamera.instance)
                {
                    scrCamera.instance.forceRTCam = false;
                    scrCamera.instance.SetupRTCam(false);

                    PostRenderHook hook = scrCamera.instance.GetComponent<PostRenderHook>();
                    if (hook)
                        UnityEngine.Object.Destroy(hook);
                }
                if (scrController.instance)
                {
                    scrController.instance.noFail = false;
                    scrController.instance.noFailInfiniteMargin = false;
                }
                // The output path is cleared only if its incomplete file or directory was removed,
                // so the result does not point to missing output.
                if (DeleteIncompleteOutputFile())
                    CurrentOutPath = null;
                TriggerOnComplete(BuildResult(false, BuildAbortMessage()));
            }
        }
        /// <summary>
        /// Waits until the thread reports success or stops; a thread that stopped without success
        /// turns into a failed, cancelled render.
        /// </summary>
        private IEnumerator StopRenderCoroutine()
        {
            yield return new WaitUntil(() =>
            {
                if (endSuccessful)
                    return true;

                Thread renderThread = RenderThread;
                return renderThread == null || !renderThread.IsAlive;
            });

            if (!endSuccessful)
            {
                MarkFailed("the render thread terminated unexpectedly.");
                CancelRender();
                yield break;
            }

            TriggerOnComplete(BuildResult(true));
            EndRender();
        }
        /// <summary>
        /// Restores settings and returns to the editor.
        /// </summary>
        private void EndRender()
        {
            RestoreRenderEnvironment();
            ADOBase.loader.LoadSceneWithTransition(WipeDirection.Right, "scnEditor");
            Cursor.visible = true;
        }
        /// <summary>
        /// Undoes the render's changes to game time, input offset and autoplay, releases queued
        /// frames, the reader, hooks and audio, and resets RenderContext. Called after both a
        /// normal end and a failure, and it is safe to call again once the queue is empty.
        /// </summary>
        private void RestoreRenderEnvironment()
        {
            Time.timeScale = 1f;
            // A capture delta of 0 returns Unity to real-time frame steps.
            Time.captureDeltaTime = 0f;
            if (_debugMonitorObj)
            {
                UnityEngine.Object.Destroy(_debugMonitorObj);
                _debugMonitorObj = null;
            }

            RDC.auto = false;
            scrConductor.currentPreset.inputOffset = _originalInputOffset;
            if (stage < RenderStage.Render)
            {
                scrController.CheckForAudioOutputChange();
            }
            GCS.customLevelPaths = null;
            GCS.customLevelId = null;
            lock (ImageQueue)
            {
                foreach (var frame in ImageQueue.Values)
                {
                    if (frame.ManagedBuffer != null && frame.ManagedBuffer.Length > 0)
                        ArrayPool<byte>.Shared.Return(frame.ManagedBuffer);
                    if (frame.ReadbackState != null)
                        _frameReader?.RecycleState(frame.ReadbackState);
                }
                ImageQueue.Clear();
            }

            _frameReader?.Dispose();
            ResetFrameHookState();
            AudioSpectrumGenerator.Clear();
            AudioMixer?.Dispose(); AudioMixer = null; SyncCalculator = null;
            RenderContext.Reset();
        }
        /// <summary>
        /// Stops the stopwatch started in SetupPlay; the frame count is the number actually sent to
        /// the encoder.
        /// </summary>
        private RenderResult BuildResult(bool success, string errorMessage = null)
        {
            _renderStopwatch.Stop();
            double videoFPS = Math.Min(Configuration.VideoFPS, Configuration.RenderFPS);
            long frames = Interlocked.Read(ref framesSent);
            if (!success)
                return RenderResult.CreateFailure(errorMessage, frames, videoFPS, _renderStopwatch.Elapsed);

            return RenderResult.CreateSuccess(CurrentOutPath ?? string.Empty, frames, videoFPS, _renderStopwatch.Elapsed);
        }
        /// <summary>
        /// Callback errors are logged rather than thrown, so a failing callback cannot break
        /// teardown or the frame loop.
        /// </summary>
        private static void TriggerOnComplete(RenderResult result)
        {
            try
            {
                RenderContext.OnComplete(result);
            }
            catch (Exception ex)
            {
                Melon<RenderMod>.Logger.Error($"OnComplete callback caused error: {ex}");
            }
        }

        private static void TriggerOnLastUpdate()
        {
            try
            {
                RenderContext.OnLastUpdate();
            }
            catch (Exception ex)
            {
                Melon<RenderMod>.Logger.Error($"OnLastUpdate callback caused error: {ex}");
            }
        }
    }
}
