/*
 * Runs after all other scripts each frame. LateUpdate calls RenderManager.OnLastUpdate, then
 * starts a task that waits for the end of the frame and passes the camera quad's main texture to
 * OnPostFrame as a RenderTexture.
 */
using System.Reflection;
using UnityEngine;
using Cysharp.Threading.Tasks;
using HarmonyLib;

namespace ADOFAIRenderer.Core {
    [DefaultExecutionOrder(int.MaxValue)]
    internal class PostRenderHook : MonoBehaviour {
        private FieldInfo _camQuadMeshField;
        private MeshRenderer _camQuadMeshRenderer;

        void Awake() {
            // Looked up once; if the field is absent, the renderer stays null and OnPostFrame is
            // never called.
            _camQuadMeshField = AccessTools.Field(typeof(scrCamera), "camQuadMesh");
        }
        
        void LateUpdate() {
            if (RenderManager.Instance) {
                RenderManager.Instance.OnLastUpdate();
            }
            PostFrameAsync().Forget();
        }

        private async UniTaskVoid PostFrameAsync() {
            // Cancelled when this component is destroyed.
            await UniTask.WaitForEndOfFrame(this, destroyCancellationToken);
            if (!_camQuadMeshRenderer && scrCamera.instance) {
                _camQuadMeshRenderer = _camQuadMeshField?.GetValue(scrCamera.instance) as MeshRenderer;
            }

            if (RenderManager.Instance && _camQuadMeshRenderer) {
                // The as-cast yields null when the main texture is not a RenderTexture.
                RenderManager.Instance.OnPostFrame(_camQuadMeshRenderer.sharedMaterial.mainTexture as RenderTexture);
            }
        }
    }
}
