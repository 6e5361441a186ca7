/*
 * Serves interleaved float frames from fixed-size blocks that are read forward only. Each Read
 * copies across block boundaries, and once the position passes a block its slot is nulled and the
 * array goes to the release callback, so memory shrinks as reading advances. Seek may move
 * anywhere not before the first unreleased block. Dispose hands every remaining block to the same
 * callback.
 */
using System;
using System.Collections.Generic;

namespace ADOFAIRenderer.Util.Audio.Clip;

/// <summary>
/// Reader over already-decoded chunks
/// </summary>
// Each chunk is released as soon as reading moves past it.
internal sealed class MemoryPCMReader : IPCMReader
{
	private readonly float[][] _blocks;
	private readonly Action<float[]> _onBlockReleased;
	private int _releasedCount;

	public int Channels { get; }
	public int SampleRate { get; }
	public long TotalFrames { get; }
	public long Position { get; private set; }
	public int FramesPerBlock { get; }
	public bool IsForwardOnly => true;

	public MemoryPCMReader(IReadOnlyList<float[]> blocks, int framesPerBlock, int channels,
		int sampleRate, long totalFrames, Action<float[]> onBlockReleased)
	{
		if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
		if (framesPerBlock <= 0) throw new ArgumentOutOfRangeException(nameof(framesPerBlock));
		// The last block may be partly filled; for example, 3 blocks of 1024 frames accept a
		// totalFrames of up to 3072.
		if (totalFrames > (long)blocks.Count * framesPerBlock)
			throw new ArgumentException("Blocks hold fewer frames than totalFrames.", nameof(blocks));
		// The references are copied into a private array, so releasing can null slots without
		// touching the caller's list.
		_blocks = new float[blocks.Count][];
		for (var i = 0; i < blocks.Count; i++) _blocks[i] = blocks[i];
		_onBlockReleased = onBlockReleased;
		FramesPerBlock = framesPerBlock;
		Channels = channels;
		SampleRate = sampleRate;
		TotalFrames = totalFrames;
	}

	public void Seek(long frame)
	{
		if (frame < 0 || frame > TotalFrames) throw new ArgumentOutOfRangeException(nameof(frame));
		// Released frames are gone, so a seek back into them throws; with 2 blocks of 1024
		// released, frames below 2048 are refused.
		if (frame < (long)_releasedCount * FramesPerBlock)
			throw new InvalidOperationException(
				"Frame " + frame + " was already released by the forward-only reader.");
		Position = frame;
	}

	public int Read(float[] buffer, int frameCount)
	{
		var available = (int)Math.Min(frameCount, TotalFrames - Position);
		if (available <= 0) return 0;
		var written = 0;
		while (written < available)
		{
			var block = (int)(Position / FramesPerBlock);
			var data = _blocks[block];
			if (data == null) throw new InvalidOperationException(
				"Block " + block + " was already released.");
			var offset = (int)(Position - (long)block * FramesPerBlock);
			var count = Math.Min(available - written, FramesPerBlock - offset);
			Array.Copy(data, offset * Channels, buffer, written * Channels, count * Channels);
			written += count;
			Position += count;
			// A block is freed as soon as Position reaches its end, including when a read ends
			// exactly on a block boundary.
			ReleaseBlocksBefore((int)(Position / FramesPerBlock));
		}
		return written;
	}

	private void ReleaseBlocksBefore(int blockIndex)
	{
		// _releasedCount only grows, so each block reaches the callback at most once.
		while (_releasedCount < blockIndex && _releasedCount < _blocks.Length)
		{
			var block = _blocks[_releasedCount];
			_blocks[_releasedCount] = null;
			_releasedCount++;
			if (block != null) _onBlockReleased?.Invoke(block);
		}
	}

	public void Dispose()
	{
		// Return the blocks that have not been released yet.
		ReleaseBlocksBefore(_blocks.Length);
	}
}
