using System.IO;

namespace ADOFAIRenderer.Util.Audio.Clip;

/// <summary>
/// Inspects the first frame of an MP3 file to find whether it is a Xing/Info/VBRI
/// header frame, which decodes to silence.
/// </summary>
internal static class MP3HeaderFrame
{
	private const int SyncSearchBytes = 65536;

	/// <summary>
	/// Samples per frame of the first frame when it is a Xing/Info/VBRI header frame, otherwise 0.
	/// </summary>
	public static int SilentFrames(string path)
	{
		// The shared modes let other processes write or delete the file while it is inspected.
		using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
			return SilentFrames(stream);
	}

	/// <summary>
	/// Samples per frame of the first frame when it is a Xing/Info/VBRI header frame, otherwise 0.
	/// Leading ID3v2 tags are skipped before searching for the first frame header.
	/// </summary>
	public static int SilentFrames(Stream stream)
	{
		var header = new byte[10];
		var offset = 0L;
		// Stacked ID3v2 tags are skipped one after another.
		while (true)
		{
			stream.Position = offset;
			if (ReadFully(stream, header, 10) < 10 || header[0] != 'I' || header[1] != 'D' || header[2] != '3')
			{
				break;
			}
			// Each size byte holds 7 bits. For example, size bytes 00 00 02 01 give 2<<7 | 1 =
			// 257. The tag then spans 10 + 257 bytes, plus 10 more when a footer is flagged.
			var size = (header[6] & 0x7F) << 21 | (header[7] & 0x7F) << 14 | (header[8] & 0x7F) << 7 | header[9] & 0x7F;
			var hasFooter = (header[5] & 0x10) != 0;
			offset += 10 + size + (hasFooter ? 10 : 0);
		}

		stream.Position = offset;
		var data = new byte[SyncSearchBytes];
		var length = ReadFully(stream, data, data.Length);
		// Only the first position that parses as a frame header decides the result. When it
		// carries no tag, the answer is 0.
		for (var i = 0; i + 4 <= length; i++)
		{
			if (!TryParseHeader(data, i, out var samplesPerFrame, out var tagOffset)) continue;
			if (HasTag(data, length, i + tagOffset, "Xing")
				|| HasTag(data, length, i + tagOffset, "Info")
				|| HasTag(data, length, i + 4 + 32, "VBRI"))
			{
				return samplesPerFrame;
			}
			return 0;
		}
		return 0;
	}

	private static bool TryParseHeader(byte[] data, int i, out int samplesPerFrame, out int tagOffset)
	{
		samplesPerFrame = 0;
		tagOffset = 0;
		if (data[i] != 0xFF || (data[i + 1] & 0xE0) != 0xE0) return false;

		var version = data[i + 1] >> 3 & 3;
		var layer = data[i + 1] >> 1 & 3;
		var hasCrc = (data[i + 1] & 1) == 0;
		var bitrateIndex = data[i + 2] >> 4 & 15;
		var sampleRateIndex = data[i + 2] >> 2 & 3;
		var isMono = (data[i + 3] >> 6 & 3) == 3;
		// Headers with reserved field values are rejected so that random data is less likely to
		// pass as a frame.
		if (version == 1 || layer == 0 || bitrateIndex == 15 || sampleRateIndex == 3) return false;

		var isMpeg1 = version == 3;
		if (layer == 3)
		{
			// Layer I
			samplesPerFrame = 384;
		}
		else if (layer == 2)
		{
			// Layer II
			samplesPerFrame = 1152;
		}
		else
		{
			// Layer III
			samplesPerFrame = isMpeg1 ? 1152 : 576;
		}

		// Only layer value 1 (Layer III) has side info before the Xing or Info tag. It is 32 bytes
		// for MPEG-1 stereo, 17 for MPEG-1 mono or MPEG-2 stereo, and 9 for MPEG-2 mono.
		var sideInfo = layer == 1
			? (isMpeg1 ? (isMono ? 17 : 32) : (isMono ? 9 : 17))
			: 0;
		tagOffset = 4 + (hasCrc ? 2 : 0) + sideInfo;
		return true;
	}

	private static bool HasTag(byte[] data, int length, int at, string tag)
	{
		// A tag that would run past the bytes read counts as absent.
		if (at < 0 || at + tag.Length > length) return false;
		for (var i = 0; i < tag.Length; i++)
		{
			if (data[at + i] != tag[i]) return false;
		}
		return true;
	}

	private static int ReadFully(Stream stream, byte[] buffer, int count)
	{
		var total = 0;
		int read;
		while (total < count && (read = stream.Read(buffer, total, count - total)) > 0)
		{
			total += read;
		}
		return total;
	}
}
