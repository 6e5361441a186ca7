using UnityEngine;

namespace ADOFAIRenderer.Util.Audio.Clip
{
	// Decodes a UnityEngine.AudioClip into a MemoryPCMReader without
	// touching disk. Streamed clips are rejected because GetData cannot
	// read them.
	// Reads the clip in chunks of a fixed frame count; each chunk array is
	// allocated from the AudioClipStore and handed back to it when the
	// reader releases it or when loading fails.
	internal static class UnityClipLoader
	{
		public static MemoryPCMReader Load(UnityEngine.AudioClip clip,
		                                    AudioClipStore store)
		{
			if (!clip) throw new System.ArgumentNullException(nameof(clip));
			if (clip.loadType == AudioClipLoadType.Streaming)
				throw new System.NotSupportedException(
					"AudioClip '" + clip.name + "' is a streaming clip; " +
					"GetData cannot read it.");
			// Load the sample data if it is not loaded yet.
			if (clip.loadState == AudioDataLoadState.Unloaded)
				clip.LoadAudioData();

			int channels = clip.channels;
			long samples = clip.samples;
			// Example: a stereo clip gives 2,097,152 frames per chunk. Every chunk except the last
			// holds exactly this many frames.
			int framesPerChunk = 4 * 1024 * 1024 / channels;  // ~16 MB per GetData call
			var chunks = new System.Collections.Generic.List<float[]>();
			try
			{
				long offset = 0;
				while (offset < samples)
				{
					int todo = (int)System.Math.Min(framesPerChunk,
					                                samples - offset);
					var arr = store.AllocateExactArray(todo * channels);
					chunks.Add(arr);
					if (!clip.GetData(arr, (int)offset))
						throw new System.InvalidOperationException(
							"AudioClip.GetData failed for '" + clip.name +
							"' at frame " + offset + " (load state " +
							clip.loadState + ").");
					// Advances by a full chunk even after a short last chunk; offset then reaches
					// or passes samples and the loop ends.
					offset += framesPerChunk;
				}
			}
			catch
			{
				// Any failure, including GetData returning false, hands every array allocated so
				// far back to the store before rethrowing.
				foreach (var arr in chunks) store.FreeExactArray(arr);
				throw;
			}

			return new MemoryPCMReader(chunks, framesPerChunk, channels, clip.frequency,
				samples, store.FreeExactArray);
		}
	}
}
