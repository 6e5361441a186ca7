using System;
using UnityEngine;

namespace ADOFAIRenderer.Util
{
    // SKELETON: to be written.
    internal class VideoBGPlayer : MonoBehaviour
    {
        public void Init(string videoPath, RenderTexture targetTexture, bool loop, Camera camera, GameObject videoObject) => throw new NotImplementedException();
    }
}
