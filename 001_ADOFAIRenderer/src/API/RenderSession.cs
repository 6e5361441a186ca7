using System;
using System.Collections.Generic;
using ADOFAIRenderer.Core;
using ADOFAIRenderer.Data;
using JetBrains.Annotations;
using MelonLoader;

namespace ADOFAIRenderer.API
{
    /// <summary>
    /// Starts one render of a level with a configuration and this session's options, which apply to
    /// that render only. Global frame hooks, registered once, run in every render after the
    /// session's own hooks.
    /// </summary>
    [PublicAPI]
    public class RenderSession
    {
        private static readonly List<Action<FrameHookContext>> GlobalFrameHooks = new();

        /// <summary>Changes whenever a global hook is added or removed; never -1.</summary>
        public static int GlobalHooksVersion { get; private set; }

        public static void AddGlobalFrameHook(Action<FrameHookContext> hook)
        {
            GlobalFrameHooks.Add(hook);
            GlobalHooksVersion++;
        }

        public static bool RemoveGlobalFrameHook(Action<FrameHookContext> hook)
        {
            if (!GlobalFrameHooks.Remove(hook)) return false;
            GlobalHooksVersion++;
            return true;
        }

        /// <summary>Appends the global hooks to target, after what it already holds.</summary>
        public static void CopyGlobalFrameHooksTo(List<Action<FrameHookContext>> target) => target.AddRange(GlobalFrameHooks);

        /// <summary>Autoplay the level.</summary>
        public bool Auto { get; set; } = true;
        /// <summary>Step the engine's clocks by the render's frame time while capturing.</summary>
        public bool TimePatch { get; set; } = true;
        /// <summary>Report the render size as the screen size.</summary>
        public bool ScreenPatch { get; set; } = true;
        /// <summary>Show a desktop notification when the default OnComplete sees a success.</summary>
        public bool Notification { get; set; } = true;
        /// <summary>The output file (or PNG folder); null names it from the settings' format.</summary>
        public string OutputPath { get; set; }
        /// <summary>When the level counts as ended; null waits for the controller's Done state.</summary>
        public Func<bool> EndCondition { get; set; }
        /// <summary>Called on success and on failure; null keeps the default notification.</summary>
        public Action<RenderResult> OnComplete { get; set; }
        /// <summary>Called every frame from the loaded game scene on, after the other scripts.</summary>
        public Action OnLastUpdate { get; set; }
        /// <summary>Hooks for this session's frames, run before the global hooks.</summary>
        public List<Action<FrameHookContext>> FrameHooks { get; } = new();

        /// <summary>
        /// Starts the render: applies the options, takes a copy of config, and loads the level into
        /// the game scene. Returns false, changing nothing, when no render manager exists, another
        /// render runs, or no level is given.
        /// </summary>
        public bool Start(RenderConfig config, string levelPath)
        {
            var manager = RenderManager.Instance;
            if (!manager || manager.stage != RenderStage.None || config == null || string.IsNullOrEmpty(levelPath))
            {
                Melon<RenderMod>.Logger.Error("Cannot start render: " +
                    (!manager ? "the render manager is missing." : manager.stage != RenderStage.None ? "another render is running." : "no configuration or level."));
                return false;
            }

            RenderContext.Auto = Auto;
            RenderContext.TimePatch = TimePatch;
            RenderContext.ScreenPatch = ScreenPatch;
            RenderContext.Notification = Notification;
            RenderContext.OutputPath = OutputPath;
            RenderContext.SessionFrameHooks.AddRange(FrameHooks);
            if (EndCondition != null) RenderContext.EndCondition = EndCondition;
            if (OnComplete != null) RenderContext.OnComplete = OnComplete;
            if (OnLastUpdate != null) RenderContext.OnLastUpdate = OnLastUpdate;

            // A copy, so the caller's later edits (and SetupPlay's sample-rate fix) stay apart.
            manager.Configuration = config.Clone();
            manager.levelPath = levelPath;
            manager.stage = RenderStage.PreRender;
            try
            {
                manager.SetupCaptureDirectory();
                manager.stage = RenderStage.Initialized;
                manager.SetupGameScene();
            }
            catch (Exception e)
            {
                Melon<RenderMod>.Logger.Error($"Cannot start render: {e}");
                manager.stage = RenderStage.None;
                RenderContext.Reset();
                return false;
            }
            Melon<RenderMod>.Logger.Msg($"Render started: '{levelPath}', {config.RenderWidth}x{config.RenderHeight}, {config.RenderFPS} fps render, {config.VideoFPS} fps video");
            return true;
        }
    }
}
