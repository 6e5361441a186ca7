using System;

namespace ADOFAIRenderer.Util.Audio.Clip;

/// <summary>
/// A reader paired with a resampler that converts its PCM to the output rate.
/// </summary>
internal sealed class DecodeStream : IDisposable
{
	private const int ReadBlockFrames = 4096;

	private readonly PCMResampler _resampler;
	private readonly int _channels;
	private readonly int _outputRate;
	private readonly float[] _readBuffer;
	private float[] _discardBuffer;
	private bool _flushing;
	private bool _ended;
	private readonly long _inputStep;
	private readonly long _outputStep;
	private readonly long _prerollInputFrames;

	public IPCMReader Reader { get; }

	/// <summary>
	/// Last use of this stream.
	/// </summary>
	public long LastUse { get; set; }

	/// <summary>
	/// Number of restarts of this stream.
	/// </summary>
	public int RestartCount { get; private set; }

	/// <summary>
	/// Output frame the next calculation is expected to start at, or -1.
	/// </summary>
	public long NextOutFrame { get; private set; } = -1;

	public DecodeStream(IPCMReader reader, int outputRate)
	{
		Reader = reader;
		_channels = reader.Channels;
		_outputRate = outputRate;
		_readBuffer = new float[ReadBlockFrames * _channels];
		if (reader.SampleRate != outputRate)
		{
			_resampler = new PCMResampler(_channels, reader.SampleRate, outputRate);
			// The GCD gives the smallest whole step pair. For example 44100→48000 has a GCD of
			// 300, so the input step is 147 and the output step is 160.
			var divisor = GCD(reader.SampleRate, outputRate);
			_inputStep = reader.SampleRate / divisor;
			_outputStep = outputRate / divisor;
			// This is the number of input frames per output frame, rounded up and at least 1. For
			// example 96000→48000 gives 2, and 44100→48000 gives 1.
			var frameInputs = System.Math.Max(1L, (reader.SampleRate + outputRate - 1L) / outputRate);
			_prerollInputFrames = 4 * _resampler.FilterSize * frameInputs + _inputStep;
		}
		else
		{
			_inputStep = _outputStep = 1;
		}
	}

	/// <summary>
	/// Only used when a resampler exists. The resampler's buffered output is drained before more
	/// input is read. After the reader ends, its tail is flushed. A return of 0 marks the stream as
	/// ended.
	/// </summary>
	private unsafe int Pull(float* input, float* output, int capacity)
	{
		var resampler = _resampler;
		if (!_flushing)
		{
			for (;;)
			{
				var converted = resampler.Convert(input, 0, output, capacity);
				if (converted > 0)
				{
					return converted;
				}
				var read = Reader.Read(_readBuffer, ReadBlockFrames);
				if (read <= 0)
				{
					_flushing = true;
					break;
				}
				converted = resampler.Convert(input, read, output, capacity);
				if (converted > 0)
				{
					return converted;
				}
			}
		}
		var flushed = resampler.Flush(output, capacity);
		if (flushed > 0)
		{
			return flushed;
		}
		_ended = true;
		return 0;
	}

	/// <summary>
	/// Fills dest with the interleaved output frames [startOutFrame, startOutFrame + frames), with
	/// zeros past the end of the stream. A start other than NextOutFrame repositions the stream
	/// first.
	/// </summary>
	public unsafe void Fill(long startOutFrame, int frames, float[] dest)
	{
		if (startOutFrame != NextOutFrame)
		{
			Reposition(startOutFrame);
		}
		var written = 0;
		if (_resampler == null)
		{
			while (written < frames)
			{
				var read = Reader.Read(_readBuffer, Math.Min(ReadBlockFrames, frames - written));
				if (read <= 0)
				{
					break;
				}
				Array.Copy(_readBuffer, 0, dest, written * _channels, read * _channels);
				written += read;
			}
		}
		else
		{
			fixed (float* input = _readBuffer)
			fixed (float* output = dest)
			{
				while (written < frames && !_ended)
				{
					written += Pull(input, output + (long)written * _channels, frames - written);
				}
			}
		}
		Array.Clear(dest, written * _channels, (frames - written) * _channels);
		NextOutFrame = startOutFrame + frames;
	}

	/// <summary>
	/// Moves the stream so that the next output frame is startOutFrame. With a resampler, the reader
	/// restarts on a whole step pair far enough before the target to settle the filter, and the
	/// output up to the target is decoded and dropped.
	/// </summary>
	private unsafe void Reposition(long startOutFrame)
	{
		if (_resampler == null)
		{
			Reader.Seek(startOutFrame);
			return;
		}
		// The input position of the target is startOutFrame * _inputStep / _outputStep. The restart
		// takes the step pair at or before that position less the preroll, or the start when that
		// falls before it. For example 44100→48000 (steps 147 and 160, preroll 275) with target
		// 100000 gives input 91875 - 275 = 91600, so pair 623 at input 91581 and output 99680, and
		// 320 output frames are dropped.
		var pair = Math.Max(0, (startOutFrame * _inputStep - _prerollInputFrames * _outputStep)
			/ (_inputStep * _outputStep));
		Reader.Seek(pair * _inputStep);
		_resampler.Reset();
		_flushing = false;
		_ended = false;
		RestartCount++;

		var discard = startOutFrame - pair * _outputStep;
		_discardBuffer ??= new float[ReadBlockFrames * _channels];
		fixed (float* input = _readBuffer)
		fixed (float* output = _discardBuffer)
		{
			while (discard > 0 && !_ended)
			{
				discard -= Pull(input, output, (int)Math.Min(discard, ReadBlockFrames));
			}
		}
	}

	public void Dispose()
	{
		_resampler?.Dispose();
		Reader.Dispose();
	}

	private static int GCD(int a, int b)
	{
		while (b != 0)
		{
			var temporary = b;
			b = a % b;
			a = temporary;
		}
		return a;
	}
}
