using System;
using UnityEngine;

namespace ADOFAIRenderer.Util.Audio
{
    // SKELETON: to be written.
    internal static class AudioSpectrumGenerator
    {
        public static void Initialize(AudioClip songClip, OfflineAudioMixer mixer) => throw new NotImplementedException();
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) => throw new NotImplementedException();
        public static void Clear() => throw new NotImplementedException();
    }
}
