using System;
using System.IO;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.Audio.Clip;

/// <summary>
/// PCM reader backed by FFmpeg's libavcodec/libswresample.
/// Decodes to interleaved floats.
/// </summary>
internal sealed class FFmpegPCMReader : IPCMReader
{
	private const double SeekMarginSeconds = 0.25;

	private unsafe AVFormatContext* _format;
	private unsafe AVCodecContext* _codec;
	private unsafe SwrContext* _swr;
	private unsafe AVPacket* _packet;
	private unsafe AVFrame* _frame;
	private readonly int _streamIndex;
	private readonly AVRational _timeBase;
	private readonly long _ptsOrigin;
	private readonly long _leadFrames;

	private float[] _pending;
	private int _pendingOffset;
	private int _pendingCount;
	private long _pendingStart;
	private long _nextDecodedFrame;
	private bool _syncToTimestamp;
	private bool _flushSent;
	private bool _endOfStream;

	public string Path { get; }
	public int Channels { get; }
	public int SampleRate { get; }
	public long TotalFrames { get; }
	public long Position { get; private set; }
	public bool IsMP3 { get; }
	public int SeekCount { get; private set; }
	public bool IsForwardOnly => false;

	/// <summary>
	/// Opens the file's best audio stream with a decoder that converts to interleaved floats at the
	/// stream's own rate and channel count, and counts its frames. An MP3 whose first frame is a
	/// Xing/Info/VBRI header gets that frame back as leading silence. Throws when the file can't be
	/// opened or decoded, after releasing what was opened.
	/// </summary>
	public unsafe FFmpegPCMReader(string path)
	{
		Path = path;
		void OpenInput()
		{
			AVFormatContext* format = null;
			var opened = ffmpeg.avformat_open_input(&format, path, null, null);
			if (opened < 0)
			{
				throw new InvalidOperationException(
					"Failed to open '" + path + "': " + ErrorString(opened));
			}
			_format = format;
			opened = ffmpeg.avformat_find_stream_info(_format, null);
			if (opened < 0)
			{
				throw new InvalidOperationException(
					"Failed to read the stream info of '" + path + "': " + ErrorString(opened));
			}
		}
		try
		{
			OpenInput();
			AVCodec* decoder = null;
			_streamIndex = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, -1, &decoder, 0);
			if (_streamIndex < 0)
			{
				throw new InvalidOperationException(
					"No audio stream in '" + path + "': " + ErrorString(_streamIndex));
			}
			var stream = _format->streams[_streamIndex];
			_timeBase = stream->time_base;

			_codec = ffmpeg.avcodec_alloc_context3(decoder);
			if (_codec == null)
			{
				throw new InvalidOperationException("Failed to allocate the decoder of '" + path + "'.");
			}
			var result = ffmpeg.avcodec_parameters_to_context(_codec, stream->codecpar);
			if (result < 0)
			{
				throw new InvalidOperationException(
					"Failed to set up the decoder of '" + path + "': " + ErrorString(result));
			}
			result = ffmpeg.avcodec_open2(_codec, decoder, null);
			if (result < 0)
			{
				throw new InvalidOperationException(
					"Failed to open the decoder of '" + path + "': " + ErrorString(result));
			}
			Channels = _codec->ch_layout.nb_channels;
			SampleRate = _codec->sample_rate;

			// Only the sample format changes: DecodeStream resamples to the output rate.
			SwrContext* swr = null;
			result = ffmpeg.swr_alloc_set_opts2(&swr,
				&_codec->ch_layout, AVSampleFormat.AV_SAMPLE_FMT_FLT, SampleRate,
				&_codec->ch_layout, _codec->sample_fmt, SampleRate, 0, null);
			_swr = swr;
			if (result >= 0) result = ffmpeg.swr_init(_swr);
			if (result < 0)
			{
				throw new InvalidOperationException(
					"Failed to set up the sample conversion of '" + path + "': " + ErrorString(result));
			}

			_packet = ffmpeg.av_packet_alloc();
			_frame = ffmpeg.av_frame_alloc();
			if (_packet == null || _frame == null)
			{
				throw new InvalidOperationException("Failed to allocate the decoding buffers of '" + path + "'.");
			}
			_pending = Array.Empty<float>();
			_syncToTimestamp = true;

			ScanPackets(out var firstPts, out var frames);
			_ptsOrigin = firstPts;
			// The scan's rewind leaves the demuxer's packet timing out of step (Ogg Vorbis then
			// places its first frames a block late), so reading starts from a fresh open.
			var scanned = _format;
			ffmpeg.avformat_close_input(&scanned);
			_format = null;
			OpenInput();
			stream = _format->streams[_streamIndex];
			if (frames <= 0) frames = EstimateTotalFrames(stream);

			IsMP3 = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)_format->iformat->name) == "mp3";
			_leadFrames = IsMP3 ? MP3HeaderFrame.SilentFrames(path) : 0;
			TotalFrames = frames + _leadFrames;
		}
		catch
		{
			Dispose();
			throw;
		}
	}

	// Reads every packet once to find the first audio PTS and the end of the last audio packet,
	// then rewinds to the first packet. A packet that ends by time 0 only primes the decoder
	// (Ogg Vorbis's first decodes to no samples), so the song starts at the next. Summed packet
	// durations would fall short of a Vorbis stream's end.
	private unsafe void ScanPackets(out long firstPts, out long frames)
	{
		firstPts = ffmpeg.AV_NOPTS_VALUE;
		long audioEnd = 0;
		AVPacket* probe = ffmpeg.av_packet_alloc();
		try
		{
			int result;
			while ((result = ffmpeg.av_read_frame(_format, probe)) >= 0)
			{
				if (probe->stream_index == _streamIndex && probe->pts != ffmpeg.AV_NOPTS_VALUE)
				{
					audioEnd = probe->pts + probe->duration;
					if (firstPts == ffmpeg.AV_NOPTS_VALUE && audioEnd > 0)
						firstPts = probe->pts;
				}
				ffmpeg.av_packet_unref(probe);
			}

			if (result != ffmpeg.AVERROR_EOF)
			{
				throw new InvalidOperationException(
					"Failed to read '" + Path + "': " + ErrorString(result));
			}
		}
		finally
		{
			ffmpeg.av_packet_free(&probe);
		}
		// A stream with no packet timestamp is treated as starting at 0.
		if (firstPts == ffmpeg.AV_NOPTS_VALUE) firstPts = 0;
		frames = ffmpeg.av_rescale_q(audioEnd - firstPts, _timeBase, new AVRational { num = 1, den = SampleRate });
		var rewind = ffmpeg.av_seek_frame(_format, _streamIndex, firstPts, ffmpeg.AVSEEK_FLAG_BACKWARD);
		if (rewind < 0)
		{
			throw new InvalidOperationException(
				"Failed to rewind '" + Path + "': " + ErrorString(rewind));
		}
	}

	// Total frames from the stream duration, else from the container duration.
	private unsafe long EstimateTotalFrames(AVStream* stream)
	{
		if (stream->duration != ffmpeg.AV_NOPTS_VALUE && stream->duration > 0)
			return ffmpeg.av_rescale_q(stream->duration, _timeBase, new AVRational { num = 1, den = SampleRate });
		if (_format->duration != ffmpeg.AV_NOPTS_VALUE && _format->duration > 0)
			return ffmpeg.av_rescale(_format->duration, SampleRate, 1_000_000);
		throw new InvalidOperationException(
			"Audio file '" + Path + "' has no duration.");
	}

	public unsafe void Seek(long frame)
	{
		if (frame < 0 || frame > TotalFrames) throw new ArgumentOutOfRangeException(nameof(frame));
		if (frame == Position) return;
		// At 44100 Hz the margin is 11025 frames.
		var margin = (long)(SeekMarginSeconds * SampleRate);
		// A forward target inside the buffered frame, or up to the margin past it, is reached by
		// decoding on without a container seek. Right after a seek the buffer has no known
		// position, so this shortcut is skipped.
		if (!_syncToTimestamp && frame >= _pendingStart + _pendingOffset
			&& frame <= _pendingStart + _pendingOffset + _pendingCount + margin)
		{
			Position = frame;
			return;
		}
		// Seeks earlier by the lead frames plus the margin, clamped at 0. The backward flag then
		// lands on a packet at or before that point, and Read drops the decoded frames before
		// Position.
		var ptsOffset = ffmpeg.av_rescale_q(Math.Max(0, frame - _leadFrames - margin),
			new AVRational { num = 1, den = SampleRate }, _timeBase);
		var target = _ptsOrigin + ptsOffset;
		var result = ffmpeg.av_seek_frame(_format, _streamIndex, target, ffmpeg.AVSEEK_FLAG_BACKWARD);
		if (result < 0)
		{
			// Fall back to seeking to the start of the stream.
			result = ffmpeg.av_seek_frame(_format, _streamIndex, _ptsOrigin, ffmpeg.AVSEEK_FLAG_BACKWARD);
		}

		if (result < 0)
		{
			throw new InvalidOperationException(
				"Failed to seek '" + Path + "' to frame " + frame + ": " + ErrorString(result));
		}
		// Discard data buffered before the seek point.
		ffmpeg.avcodec_flush_buffers(_codec);
		SeekCount++;
		_pendingCount = 0;
		_pendingOffset = 0;
		_syncToTimestamp = true;
		_flushSent = false;
		_endOfStream = false;
		Position = frame;
	}

	public int Read(float[] buffer, int frameCount)
	{
		// Never reads past TotalFrames. Fewer frames come back when decoding ends first.
		var available = (int)Math.Min(frameCount, TotalFrames - Position);
		var written = 0;
		while (written < available)
		{
			if (_pendingCount == 0 || Position >= _pendingStart + _pendingOffset + _pendingCount)
			{
				if (DecodeNextFrame()) continue;
				break;
			}

			var start = _pendingStart + _pendingOffset;
			if (Position > start)
			{
				var skip = (int)Math.Min(Position - start, _pendingCount);
				_pendingOffset += skip;
				_pendingCount -= skip;
				continue;
			}
			// Frames between Position and the first decoded sample are written as silence.
			if (Position < start)
			{
				var gap = (int)Math.Min(start - Position, available - written);
				Array.Clear(buffer, written * Channels, gap * Channels);
				written += gap;
				Position += gap;
				continue;
			}
			var count = Math.Min(_pendingCount, available - written);
			Array.Copy(_pending, _pendingOffset * Channels, buffer, written * Channels, count * Channels);
			_pendingOffset += count;
			_pendingCount -= count;
			written += count;
			Position += count;
		}
		return written;
	}

	private unsafe bool DecodeNextFrame()
	{
		while (!_endOfStream)
		{
			var result = ffmpeg.avcodec_receive_frame(_codec, _frame);
			if (result == 0)
			{
				StoreFrame();
				ffmpeg.av_frame_unref(_frame);
				return true;
			}
			if (result == ffmpeg.AVERROR_EOF)
			{
				_endOfStream = true;
				break;
			}
			if (result != ffmpeg.AVERROR(ffmpeg.EAGAIN))
			{
				throw new InvalidOperationException(
					"Audio decoding failed in '" + Path + "': " + ErrorString(result));
			}
			if (_flushSent)
			{
				// EAGAIN after the flush packet means there is no more data.
				_endOfStream = true;
				break;
			}
			result = ffmpeg.av_read_frame(_format, _packet);
			if (result < 0)
			{
				if (result != ffmpeg.AVERROR_EOF)
				{
					throw new InvalidOperationException(
						"Failed to read '" + Path + "': " + ErrorString(result));
				}
				// Enter flush mode to drain buffered frames
				ffmpeg.avcodec_send_packet(_codec, null);
				_flushSent = true;
				continue;
			}
			try
			{
				// Packets of other streams are dropped. The finally block still unreferences them.
				if (_packet->stream_index != _streamIndex) continue;
				result = ffmpeg.avcodec_send_packet(_codec, _packet);
				// Packets the decoder rejects as invalid data are skipped, so one damaged packet
				// does not end the read.
				if (result < 0 && result != ffmpeg.AVERROR_INVALIDDATA
					&& result != ffmpeg.AVERROR(ffmpeg.EAGAIN))
				{
					throw new InvalidOperationException(
						"Failed to send audio packet of '" + Path + "': " + ErrorString(result));
				}
			}
			finally
			{
				ffmpeg.av_packet_unref(_packet);
			}
		}
		return false;
	}

	private unsafe void StoreFrame()
	{
		int sampleCount = _frame->nb_samples;
		if (sampleCount <= 0) return;
		if (_syncToTimestamp)
		{
			// Place the first frame after a seek by its timestamp.
			var ptsFrame = _frame->best_effort_timestamp;
			// Without a timestamp, decoding is assumed to continue at the requested Position.
			_nextDecodedFrame = ptsFrame == ffmpeg.AV_NOPTS_VALUE
				? Position
				: _leadFrames + ffmpeg.av_rescale_q(ptsFrame - _ptsOrigin, _timeBase,
					new AVRational { num = 1, den = SampleRate });
			_syncToTimestamp = false;
		}
		// The buffer only ever grows, so it is reused once it is large enough.
		if (_pending.Length < sampleCount * Channels)
		{
			_pending = new float[sampleCount * Channels];
		}
		// Convert to floats interleaved
		fixed (float* output = _pending)
		{
			var destination = (byte*)output;
			var converted = ffmpeg.swr_convert(_swr, &destination, sampleCount,
				_frame->extended_data, sampleCount);
			if (converted < 0)
			{
				throw new InvalidOperationException(
					"Sample format conversion failed in '" + Path + "': " + ErrorString(converted));
			}
			// Keep the number of samples actually converted.
			sampleCount = converted;
		}
		_pendingStart = _nextDecodedFrame;
		_pendingOffset = 0;
		_pendingCount = sampleCount;
		_nextDecodedFrame += sampleCount;
	}

	/// <summary>
	/// Each pointer is nulled after freeing, so a second Dispose does nothing.
	/// </summary>
	public unsafe void Dispose()
	{
		if (_frame != null)
		{
			var frame = _frame;
			ffmpeg.av_frame_free(&frame);
			_frame = null;
		}
		if (_packet != null)
		{
			var packet = _packet;
			ffmpeg.av_packet_free(&packet);
			_packet = null;
		}
		if (_swr != null)
		{
			var swr = _swr;
			ffmpeg.swr_free(&swr);
			_swr = null;
		}
		if (_codec != null)
		{
			var codec = _codec;
			ffmpeg.avcodec_free_context(&codec);
			_codec = null;
		}
		if (_format != null)
		{
			var format = _format;
			ffmpeg.avformat_close_input(&format);
			_format = null;
		}
	}

	private static unsafe string ErrorString(int error)
	{
		var buffer = stackalloc byte[1024];
		ffmpeg.av_strerror(error, buffer, 1024);
		return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)buffer)
			+ " (" + error + ")";
	}
}
