/*
 * Holds options and callbacks for one render session as mutable static state, shared between the
 * code that configures a render and the code that reads these values. Reset restores every field
 * and callback to its default: automatic mode, both patches and notifications on, no output path,
 * no frame hooks, and an end test based on the controller state.
 */
using System;
using System.Collections.Generic;
using ADOFAIRenderer.API;
using ADOFAIRenderer.Util.OS;

namespace ADOFAIRenderer.Core
{
    internal static class RenderContext
    {
        public static bool Auto = true;
        public static bool TimePatch = true;
        public static bool ScreenPatch = true;
        public static bool Notification = true;
        public static string OutputPath = null;
        /// <summary>
        /// The list reference is readonly but its contents are not; hooks added here stay until
        /// Reset clears them.
        /// </summary>
        public static readonly List<Action<FrameHookContext>> SessionFrameHooks = 
            new List<Action<FrameHookContext>>();

        /// <summary>
        /// The default end test becomes true once the game controller's state reaches Done.
        /// </summary>
        private static readonly Func<bool> EndConditionDefault = () => scrController.instance.state == States.Done;
        public static Func<bool> EndCondition = EndConditionDefault;
        
        /// <summary>
        /// On success, and only while Notification is true when the render completes, it shows a
        /// notification naming the output file, or "Video" when there is no path. The reveal target
        /// is the output path itself if it is an existing directory, otherwise its parent folder.
        /// </summary>
        private static readonly Action<RenderResult> OnCompleteDefault = (result) =>
        {
            if (result.Success && Notification)
            {
                string outPath = RenderManager.Instance.CurrentOutPath;
                string fileName = !string.IsNullOrEmpty(outPath) ? $"'{System.IO.Path.GetFileName(outPath)}'" : "Video";
                string revealPath = (!string.IsNullOrEmpty(outPath) && System.IO.Directory.Exists(outPath)) ? outPath : System.IO.Path.GetDirectoryName(outPath);
                OSNotification.Show("Rendering Complete!", $"{fileName} saved successfully.", revealPath);
            }
        };
        public static Action<RenderResult> OnComplete = OnCompleteDefault;

        private static readonly Action OnLastUpdateDefault = () => { };
        public static Action OnLastUpdate = OnLastUpdateDefault;

        /// <summary>
        /// Clears SessionFrameHooks in place instead of replacing it, so any reference to the list
        /// held elsewhere also sees it empty.
        /// </summary>
        public static void Reset()
        {
            Auto = true;
            TimePatch = true;
            ScreenPatch = true;
            OutputPath = null;
            Notification = true;
            SessionFrameHooks.Clear();

            EndCondition = EndConditionDefault;
            OnComplete = OnCompleteDefault;
            OnLastUpdate = OnLastUpdateDefault;
        }
    }
}
