using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.Audio.Clip
{
	// libswresample wrapper for interleaved float PCM.
	// FilterSize reports the resampler's filter_size option (32 when it
	// cannot be read).
	// Convert feeds interleaved float input exactly inputFrames frames and
	// expects interleaved float output up to outputCapacity frames. Flush
	// drains internal buffering at the end of the clip; after a Flush,
	// Reset must be called before converting again.
	internal sealed class PCMResampler : System.IDisposable
	{
		public int Channels { get; }
		public int InputRate { get; }
		public int OutputRate { get; }
		public int FilterSize { get; }

		public unsafe PCMResampler(int channels, int inputRate, int outputRate)
		{
			if (channels <= 0) throw new System.ArgumentOutOfRangeException(
				nameof(channels));
			if (inputRate <= 0) throw new System.ArgumentOutOfRangeException(
				nameof(inputRate));
			if (outputRate <= 0) throw new System.ArgumentOutOfRangeException(
				nameof(outputRate));

			Channels = channels;
			InputRate = inputRate;
			OutputRate = outputRate;

			AVChannelLayout layout;
			ffmpeg.av_channel_layout_default(&layout, channels);
			// Same mono/stereo layout, both in and out: we only change rate
			// and keep interleaved float on both sides.
			SwrContext* swr = null;
			// libswresample takes the output layout, format and rate before the input ones, so
			// outputRate comes ahead of inputRate here.
			int rc = ffmpeg.swr_alloc_set_opts2(
				&swr, &layout,
				AVSampleFormat.AV_SAMPLE_FMT_FLT, outputRate,
				&layout,
				AVSampleFormat.AV_SAMPLE_FMT_FLT, inputRate,
				0, null);
			// The layout is released before the failure check, so it is freed on both paths.
			ffmpeg.av_channel_layout_uninit(&layout);
			if (rc < 0 || swr == null)
				throw new System.InvalidOperationException(
					$"swr_alloc_set_opts2 failed ({rc}).");
			_swr = swr;

			long filterSize;
			if (ffmpeg.av_opt_get_int(_swr, "filter_size", 0, &filterSize) >= 0)
				FilterSize = (int)filterSize;
			else
				FilterSize = 32;
			// swr_init runs here, so a new resampler can Convert at once.
			Reset();
		}

		public unsafe void Reset()
		{
			// Reinitialising drops buffered samples; this is what lets Convert run again after
			// Flush.
			int rc = ffmpeg.swr_init(_swr);
			if (rc < 0)
				throw new System.InvalidOperationException(
					$"swr_init failed ({rc}).");
			_flushed = false;
		}

		public unsafe int Convert(float* input, int inputFrames, float* output,
		                           int outputCapacity)
		{
			if (_flushed)
				throw new System.InvalidOperationException(
					"Resampler was flushed. Call Reset first.");

			float dummy = 0f;
			// A null input is swapped for a real pointer because swr_convert treats a null input
			// as a flush. With inputFrames 0 this only drains ready output and keeps the resampler
			// usable.
			byte* inPtr = (byte*)(input != null ? input : &dummy);
			var outPtr = (byte*)output;
			int produced = ffmpeg.swr_convert(
				_swr, &outPtr, outputCapacity, &inPtr, inputFrames);
			if (produced < 0)
				throw new System.InvalidOperationException(
					$"swr_convert failed ({produced}).");
			return produced;
		}

		public unsafe int Flush(float* output, int outputCapacity)
		{
			// Set before the call, so even a failed flush requires Reset.
			_flushed = true;
			var outPtr = (byte*)output;
			int produced = ffmpeg.swr_convert(
				_swr, &outPtr, outputCapacity, null, 0);
			if (produced < 0)
				throw new System.InvalidOperationException(
					$"swr_convert (flush) failed ({produced}).");
			return produced;
		}

		public unsafe void Dispose()
		{
			// Dispose can be called more than once.
			if (_swr == null) return;
			SwrContext* ctx = _swr;
			ffmpeg.swr_free(&ctx);
			_swr = null;
		}

		unsafe SwrContext* _swr;
		bool _flushed;
	}
}
