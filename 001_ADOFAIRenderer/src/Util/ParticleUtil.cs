using UnityEngine;

namespace ADOFAIRenderer.Util
{
    internal static class ParticleUtil
    {
        /// <summary>The renderer that draws a particle system, or null for a missing or destroyed system.</summary>
        public static Renderer GetRenderer(ParticleSystem particleSystem) =>
            particleSystem ? particleSystem.GetComponent<ParticleSystemRenderer>() : null;
    }
}
