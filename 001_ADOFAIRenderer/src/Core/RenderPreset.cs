/*
 * A named render preset; Clone copies the name and deep-copies Config through RenderConfig.Clone,
 * so changes to the copy leave the original untouched.
 */
using ADOFAIRenderer.Data;
using JetBrains.Annotations;

namespace ADOFAIRenderer.Core
{
    /// <summary>
    /// 渲染预设
    /// </summary>
    [PublicAPI]
    public class RenderPreset
    {
        /// <summary>
        /// 预设名称
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 渲染配置
        /// </summary>
        public RenderConfig Config { get; set; } = null!;

        /// <summary>
        /// 深拷贝
        /// </summary>
        public RenderPreset Clone()
        {
            // Config must be assigned before Clone is called, because its default is null.
            return new RenderPreset
            {
                Name = Name,
                Config = Config.Clone()
            };
        }
    }
}
