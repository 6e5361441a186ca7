namespace ADOFAIRenderer.Core
{
    /// <summary>
    /// The stages of one render, in order. A value compares greater than every stage before it, so
    /// patches test "at least" a stage.
    /// </summary>
    public enum RenderStage
    {
        /// <summary>No render is running.</summary>
        None = 0,
        /// <summary>The same idle value, as the colour patches name it.</summary>
        Start = None,
        /// <summary>A session has set the configuration; the game scene is not yet asked for.</summary>
        PreRender,
        /// <summary>The game scene is being loaded for the render.</summary>
        Initialized,
        /// <summary>The game scene is loaded and counting down.</summary>
        OnScene,
        /// <summary>The encoder has started.</summary>
        Render,
        /// <summary>Frames and sounds are captured.</summary>
        Capture,
    }
}
