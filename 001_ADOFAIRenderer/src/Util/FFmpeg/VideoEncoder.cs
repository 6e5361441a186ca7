/*
 * Describes a fixed set of FFmpeg video encoders, each pairing the encoder name FFmpeg looks up
 * with its codec, GPU vendor and kind. The only instances are the static fields, gathered into All
 * and indexed by name without regard to case. Equality and hashing both use that same
 * case-insensitive name, so encoders can serve as dictionary keys or be compared with ==.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADOFAIRenderer.Data;

namespace ADOFAIRenderer.Util.FFmpeg;

internal sealed class VideoEncoder : IEquatable<VideoEncoder>
{
    public string Name { get; }
    public Codec Codec { get; }
    public GPUVendor Vendor { get; }
    public EncoderKind Kind { get; }
    /// <summary>
    /// Any kind other than Software counts as hardware, so NVENC, QSV, AMF and VideoToolbox entries
    /// all return true.
    /// </summary>
    public bool IsHardware => Kind != EncoderKind.Software;

    /// <summary>
    /// The constructor is private, so no encoder can be made outside this class; FromName never
    /// creates one, it only looks up the static fields.
    /// </summary>
    private VideoEncoder(string name, Codec codec, GPUVendor vendor, EncoderKind kind)
    {
        Name = name;
        Codec = codec;
        Vendor = vendor;
        Kind = kind;
    }

    public static readonly VideoEncoder H264_NVENC         = new("h264_nvenc",        Codec.H264, GPUVendor.NVIDIA,  EncoderKind.NVENC);
    public static readonly VideoEncoder H264_QSV           = new("h264_qsv",          Codec.H264, GPUVendor.Intel,   EncoderKind.QSV);
    public static readonly VideoEncoder H264_AMF           = new("h264_amf",          Codec.H264, GPUVendor.AMD,     EncoderKind.AMF);
    public static readonly VideoEncoder H264_VideoToolbox  = new("h264_videotoolbox", Codec.H264, GPUVendor.Apple,   EncoderKind.VideoToolbox);
    public static readonly VideoEncoder Libx264            = new("libx264",           Codec.H264, GPUVendor.Unknown, EncoderKind.Software);

    public static readonly VideoEncoder HEVC_NVENC         = new("hevc_nvenc",        Codec.H265, GPUVendor.NVIDIA,  EncoderKind.NVENC);
    public static readonly VideoEncoder HEVC_QSV           = new("hevc_qsv",          Codec.H265, GPUVendor.Intel,   EncoderKind.QSV);
    public static readonly VideoEncoder HEVC_AMF           = new("hevc_amf",          Codec.H265, GPUVendor.AMD,     EncoderKind.AMF);
    public static readonly VideoEncoder HEVC_VideoToolbox  = new("hevc_videotoolbox", Codec.H265, GPUVendor.Apple,   EncoderKind.VideoToolbox);
    public static readonly VideoEncoder Libx265            = new("libx265",           Codec.H265, GPUVendor.Unknown, EncoderKind.Software);

    public static readonly VideoEncoder VP9_NVENC          = new("vp9_nvenc",         Codec.VP9,  GPUVendor.NVIDIA,  EncoderKind.NVENC);
    public static readonly VideoEncoder VP9_QSV            = new("vp9_qsv",           Codec.VP9,  GPUVendor.Intel,   EncoderKind.QSV);
    public static readonly VideoEncoder LibvpxVP9          = new("libvpx-vp9",        Codec.VP9,  GPUVendor.Unknown, EncoderKind.Software);

    public static readonly VideoEncoder AV1_NVENC          = new("av1_nvenc",         Codec.AV1,  GPUVendor.NVIDIA,  EncoderKind.NVENC);
    public static readonly VideoEncoder AV1_QSV            = new("av1_qsv",           Codec.AV1,  GPUVendor.Intel,   EncoderKind.QSV);
    public static readonly VideoEncoder AV1_AMF            = new("av1_amf",           Codec.AV1,  GPUVendor.AMD,     EncoderKind.AMF);
    public static readonly VideoEncoder LibSvtAv1          = new("libsvtav1",         Codec.AV1,  GPUVendor.Unknown, EncoderKind.Software);
    public static readonly VideoEncoder LibAomAv1          = new("libaom-av1",        Codec.AV1,  GPUVendor.Unknown, EncoderKind.Software);

    public static readonly VideoEncoder LibVvenc           = new("libvvenc",          Codec.VVC,  GPUVendor.Unknown, EncoderKind.Software);

    /// <summary>
    /// ByName is built from this list, so an encoder left out of All can't be found by FromName.
    /// </summary>
    public static readonly IReadOnlyList<VideoEncoder> All = new[]
    {
        H264_NVENC, H264_QSV, H264_AMF, H264_VideoToolbox, Libx264,
        HEVC_NVENC, HEVC_QSV, HEVC_AMF, HEVC_VideoToolbox, Libx265,
        VP9_NVENC,  VP9_QSV,  LibvpxVP9,
        AV1_NVENC,  AV1_QSV,  AV1_AMF, LibSvtAv1, LibAomAv1, LibVvenc,
    };

    /// <summary>
    /// Static initializers run in textual order, so All must stay above this line or ToDictionary
    /// would see null. Two names equal ignoring case would make ToDictionary throw while the type
    /// initializes.
    /// </summary>
    private static readonly Dictionary<string, VideoEncoder> ByName = All.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns null for a null, empty or unknown name; "LIBX264" finds Libx264 because the
    /// dictionary ignores case.
    /// </summary>
    public static VideoEncoder? FromName(string? name) =>
        string.IsNullOrEmpty(name) ? null : ByName.GetValueOrDefault(name);

    public bool Equals(VideoEncoder other)
    {
        if (other is null) return false;
        // Uses the same case-insensitive name rule as GetHashCode, so equal encoders always hash
        // alike.
        return ReferenceEquals(this, other) || string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is VideoEncoder other && Equals(other);
    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    /// <summary>
    /// The two-argument Equals here is object.Equals, which settles nulls itself (both null gives
    /// true, one null gives false) and never calls == again.
    /// </summary>
    public static bool operator ==(VideoEncoder left, VideoEncoder right) => Equals(left, right);
    public static bool operator !=(VideoEncoder left, VideoEncoder right) => !Equals(left, right);

    /// <summary>
    /// Interpolating an encoder into a string yields its FFmpeg name, such as "hevc_nvenc".
    /// </summary>
    public override string ToString() => Name;
}
