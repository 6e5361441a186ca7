/*
 * Settings classes for a render job: frame rates, output size, post-end delay, judgement text and
 * output mode, plus nested video, audio and advanced option objects. Each class has CopyFrom,
 * which overwrites every setting from a non-null source and recurses into the nested objects.
 * Clone builds a fresh instance and calls CopyFrom, so a clone shares no mutable sub-objects with
 * its source. Audio values clamp non-positive input to defaults.
 */
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

namespace ADOFAIRenderer.Data
{
    /// <summary>
    /// 渲染配置类
    /// </summary>
    [PublicAPI]
    public class RenderConfig
    {
        // ==================== 输出模式配置 ====================

        public enum RenderOutputMode
        {
            /// <summary>
            /// First member, so a new config's OutputMode is Video.
            /// </summary>
            Video,
            PNGSequence
        }

        // ==================== 基础配置 ====================
        
        /// <summary>
        /// 渲染帧率
        /// </summary>
        public double RenderFPS { get; set; }

        /// <summary>
        /// 输出视频帧率
        /// </summary>
        public double VideoFPS { get; set; }

        /// <summary>
        /// 输出宽度
        /// </summary>
        public int RenderWidth { get; set; }

        /// <summary>
        /// 输出高度
        /// </summary>
        public int RenderHeight { get; set; }

        /// <summary>
        /// 渲染结束后调整时间
        /// </summary>
        public double DelayAfterEnd { get; set; } = 15.0;

        /// <summary>
        /// 是否显示判定文本（Perfect, Early, Late, TooEarly, TooLate）
        /// </summary>
        public bool ShowJudgementText { get; set; }

        /// <summary>
        /// 输出方式（视频或图片序列PNG）
        /// </summary>
        public RenderOutputMode OutputMode { get; set; }

        // ==================== 编码器配置 ====================

        /// <summary>
        /// 视频编码设置
        /// </summary>
        public VideoEncodingConfig VideoConfig { get; set; } = new VideoEncodingConfig();

        /// <summary>
        /// 音频编码设置
        /// </summary>
        public AudioEncodingConfig AudioConfig { get; set; } = new AudioEncodingConfig();

        /// <summary>
        /// 高级设置
        /// </summary>
        public AdvancedConfig AdvancedConfig { get; set; } = new AdvancedConfig();

        /// <summary>
        /// 从另一个配置进行深拷贝覆盖
        /// </summary>
        public void CopyFrom(RenderConfig? source)
        {
            // A null source leaves this config unchanged.
            if (source == null) return;
            RenderFPS = source.RenderFPS;
            VideoFPS = source.VideoFPS;
            RenderWidth = source.RenderWidth;
            RenderHeight = source.RenderHeight;
            DelayAfterEnd = source.DelayAfterEnd;
            ShowJudgementText = source.ShowJudgementText;
            OutputMode = source.OutputMode;
            // Copies into this config's own nested objects rather than taking the source's
            // references. These must be non-null here; a null source object leaves the current
            // values.
            VideoConfig.CopyFrom(source.VideoConfig);
            AudioConfig.CopyFrom(source.AudioConfig);
            AdvancedConfig.CopyFrom(source.AdvancedConfig);
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        public RenderConfig Clone()
        {
            // Starts from defaults, then every setting is overwritten.
            var clone = new RenderConfig();
            clone.CopyFrom(this);
            return clone;
        }
    }

    /// <summary>
    /// 高级配置类
    /// </summary>
    [PublicAPI]
    public class AdvancedConfig
    {
        // ==================== 高级配置 ====================
        
        /// <summary>
        /// 随机数种子
        /// </summary>
        public int? RandomSeed { get; set; }

        /// <summary>
        /// 处理音频资源
        /// </summary>
        public bool ProcessAudio { get; set; } = true;

        /// <summary>
        /// 非贴图模式渲染
        /// </summary>
        public bool NonTile { get; set; }

        /// <summary>
        /// 高清 Bloom 改良（增加个初始倍率，提升精度）
        /// </summary>
        public bool HighResBloomCorrection { get; set; }

        /// <summary>
        /// 修复自定义帧率错误（没这个选项也降不下帧）
        /// </summary>
        public bool FixCustomFrameRate { get; set; } = true;

        /// <summary>
        /// 禁用图块剔除（防止追赶删除导致轨道不按照原版设计渲染）
        /// </summary>
        public bool DisableTileCulling { get; set; }

        /// <summary>
        /// 隐藏行星轨道
        /// </summary>
        public bool HidePlanetOrbit { get; set; }

        /// <summary>
        /// 隐藏加载失败的装饰
        /// </summary>
        public bool HideFailedDecorations { get; set; }

        /// <summary>
        /// 输出文件扩展名
        /// </summary>
        public string FileExtension { get; set; } = "mkv";

        /// <summary>
        /// 玩家1（火星）【Capsule机专属】
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color? firePlanetColor;

        /// <summary>
        /// 玩家2（水星）【Capsule机专属】
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color? icePlanetColor;

        /// <summary>
        /// 双人玩家（Practice模式下）【CapsulePractice机专属】
        /// </summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color? windPlanetColor;

        /// <summary>
        /// 从另一个配置进行深拷贝覆盖
        /// </summary>
        public void CopyFrom(AdvancedConfig? source)
        {
            // A null source is ignored; all twelve settings are copied.
            if (source == null) return;
            RandomSeed = source.RandomSeed;
            ProcessAudio = source.ProcessAudio;
            NonTile = source.NonTile;
            HighResBloomCorrection = source.HighResBloomCorrection;
            FixCustomFrameRate = source.FixCustomFrameRate;
            DisableTileCulling = source.DisableTileCulling;
            HidePlanetOrbit = source.HidePlanetOrbit;
            HideFailedDecorations = source.HideFailedDecorations;
            // Strings are immutable, so sharing the reference does not couple the two configs.
            FileExtension = source.FileExtension;
            // Nullable colours copy by value; a null stays null.
            firePlanetColor = source.firePlanetColor;
            icePlanetColor = source.icePlanetColor;
            windPlanetColor = source.windPlanetColor;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        public AdvancedConfig Clone()
        {
            var clone = new AdvancedConfig();
            clone.CopyFrom(this);
            return clone;
        }
    }

    /// <summary>
    /// 视频编码配置类
    /// </summary>
    [PublicAPI]
    public class VideoEncodingConfig
    {
        // ==================== 视频编码器配置 ====================
        
        public Codec Codec { get; set; }
        
        /// <summary>
        /// 码率（Kbps）
        /// </summary>
        public int Bitrate { get; set; } = 30000;

        /// <summary>
        /// 最大码率（Kbps）
        /// </summary>
        public int MaxBitrate { get; set; } = 50000;
        
        /// <summary>
        /// 恒定质量参数（QP）
        /// </summary>
        public int QP { get; set; } = 18;

        /// <summary>
        /// 关键帧间隔（秒）
        /// </summary>
        public double KeyframeInterval { get; set; } = 2.0;
        
        /// <summary>
        /// 码率控制策略
        /// </summary>
        public RateControlMode RateControlMode { get; set; }

        /// <summary>
        /// 强制使用CPU（软件）编码
        /// </summary>
        public bool ForceSoftwareEncoder { get; set; }

        /// <summary>
        /// 从另一个配置进行深拷贝覆盖
        /// </summary>
        public void CopyFrom(VideoEncodingConfig source)
        {
            // Guards null even though the parameter is not marked nullable.
            if (source == null) return;
            // Copies all seven settings.
            Codec = source.Codec;
            RateControlMode = source.RateControlMode;
            Bitrate = source.Bitrate;
            MaxBitrate = source.MaxBitrate;
            QP = source.QP;
            KeyframeInterval = source.KeyframeInterval;
            ForceSoftwareEncoder = source.ForceSoftwareEncoder;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        public VideoEncodingConfig Clone()
        {
            // Fresh instance, then CopyFrom fills every setting.
            var clone = new VideoEncodingConfig();
            clone.CopyFrom(this);
            return clone;
        }
    }

    /// <summary>
    /// 音频编码配置类
    /// </summary>
    [PublicAPI]
    public class AudioEncodingConfig
    {
        // ==================== 音频编码器配置 ====================

        /// <summary>
        /// 是否渲染音频
        /// </summary>
        public bool RenderAudio { get; set; } = true;

        /// <summary>
        /// 音频采样率
        /// </summary>
        public int AudioSampleRate
        {
            // Both getter and setter map non-positive values to 48000: setting 0 or -1 gives
            // 48000, while 44100 stays 44100.
            get => _audioSampleRate > 0 ? _audioSampleRate : 48000;
            set => _audioSampleRate = value <= 0 ? 48000 : value;
        }

        /// <summary>
        /// 音频声道数
        /// </summary>
        public int AudioChannels
        {
            // Non-positive counts become 2, so 0 channels reads as stereo.
            get => _audioChannels > 0 ? _audioChannels : 2;
            set => _audioChannels = value <= 0 ? 2 : value;
        }

        /// <summary>
        /// 音频比特率（bps）
        /// </summary>
        public int AudioBitrate
        {
            // Value is in bits per second (256000 = 256 kbps); 0 or less becomes 256000.
            get => _audioBitrate > 0 ? _audioBitrate : 256000;
            set => _audioBitrate = value <= 0 ? 256000 : value;
        }

        /// <summary>
        /// Backing fields start at the same defaults the accessors fall back to.
        /// </summary>
        private int _audioSampleRate = 48000;
        private int _audioChannels = 2;
        private int _audioBitrate = 256000;

        /// <summary>
        /// 从另一个配置进行深拷贝覆盖
        /// </summary>
        public void CopyFrom(AudioEncodingConfig source)
        {
            // A null source leaves the current values.
            if (source == null) return;
            RenderAudio = source.RenderAudio;
            // Goes through the setters; the source getters already return positive values, so the
            // copy is always valid.
            AudioSampleRate = source.AudioSampleRate;
            AudioChannels = source.AudioChannels;
            AudioBitrate = source.AudioBitrate;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        public AudioEncodingConfig Clone()
        {
            // Fresh instance, then CopyFrom fills every setting.
            var clone = new AudioEncodingConfig();
            clone.CopyFrom(this);
            return clone;
        }
    }
}
