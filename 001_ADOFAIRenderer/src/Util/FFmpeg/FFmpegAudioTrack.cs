using System;
using FFmpeg.AutoGen;

namespace ADOFAIRenderer.Util.FFmpeg;

/// <summary>
/// An audio stream of an output container, fed interleaved samples: swr converts them to the
/// encoder's sample format, a FIFO cuts them into frames of the encoder's size, and the packets go
/// to the container. PNGSequenceEncoder gives it a sidecar container of its own,
/// FFmpegNativeEncoder the video file.
/// </summary>
internal sealed unsafe class FFmpegAudioTrack : IDisposable
{
    private readonly AVFormatContext* _pFormatContext;
    private AVCodecContext* _pCodecContext;
    private AVStream*       _pStream;
    private AVPacket*       _pPacket;
    private AVFrame*        _pFrame;
    private SwrContext*     _pSwrContext;
    private AVAudioFifo*    _pFifo;

    /// <summary>Samples per channel in each frame sent to the encoder; only the last may be shorter.</summary>
    private readonly int _frameSize;
    /// <summary>Samples per channel sent so far, which is the pts of the next frame.</summary>
    private long _sampleIndex;

    /// <summary>Bytes one input sample takes across all channels, e.g. 8 for stereo float.</summary>
    public int InputBytesPerSample { get; }

    /// <summary>
    /// Opens the encoder for audio.AudioCodecId and adds its stream to the container, whose header
    /// must not have been written yet. Throws when the encoder is missing or refuses the settings.
    /// </summary>
    public FFmpegAudioTrack(AVFormatContext* pFormatContext, FFmpegNativeEncoder.AudioSettings audio)
    {
        _pFormatContext = pFormatContext;
        try
        {
            AVCodec* codec = ffmpeg.avcodec_find_encoder(audio.AudioCodecId);
            if (codec == null)
            {
                throw new Exception($"Audio encoder for {ffmpeg.avcodec_get_name(audio.AudioCodecId)} was not found in the loaded FFmpeg library.");
            }

            _pCodecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (_pCodecContext == null)
            {
                throw new Exception("Failed to allocate the audio codec context.");
            }

            _pCodecContext->sample_fmt = ChooseSampleFormat(codec, audio.InputSampleFormat);
            _pCodecContext->sample_rate = audio.SampleRate;
            ffmpeg.av_channel_layout_default(&_pCodecContext->ch_layout, audio.Channels);
            _pCodecContext->bit_rate = audio.Bitrate;
            _pCodecContext->time_base = new AVRational { num = 1, den = audio.SampleRate };
            // FFmpeg's own Opus encoder is marked experimental and opens only with this.
            if ((codec->capabilities & ffmpeg.AV_CODEC_CAP_EXPERIMENTAL) != 0)
            {
                _pCodecContext->strict_std_compliance = ffmpeg.FF_COMPLIANCE_EXPERIMENTAL;
            }
            if ((pFormatContext->oformat->flags & ffmpeg.AVFMT_GLOBALHEADER) != 0)
            {
                _pCodecContext->flags |= ffmpeg.AV_CODEC_FLAG_GLOBAL_HEADER;
            }

            int ret;
            lock (PNGSequenceEncoder.CodecOpenLock)
            {
                ret = ffmpeg.avcodec_open2(_pCodecContext, codec, null);
            }
            if (ret < 0)
            {
                throw new Exception($"Failed to open audio encoder {ffmpeg.avcodec_get_name(audio.AudioCodecId)} ({audio.SampleRate} Hz, {audio.Channels} ch) — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }

            _pStream = ffmpeg.avformat_new_stream(pFormatContext, null);
            if (_pStream == null)
            {
                throw new Exception("Failed to add the audio stream to the container.");
            }
            ret = ffmpeg.avcodec_parameters_from_context(_pStream->codecpar, _pCodecContext);
            if (ret < 0)
            {
                throw new Exception($"Failed to copy audio codec parameters — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }
            _pStream->time_base = _pCodecContext->time_base;

            // Encoders with a variable frame size report 0, and then take any size.
            _frameSize = _pCodecContext->frame_size > 0 ? _pCodecContext->frame_size : 1024;

            _pPacket = ffmpeg.av_packet_alloc();
            _pFrame = ffmpeg.av_frame_alloc();
            if (_pPacket == null || _pFrame == null)
            {
                throw new Exception("Failed to allocate the audio packet or frame.");
            }
            _pFrame->format = (int)_pCodecContext->sample_fmt;
            _pFrame->sample_rate = _pCodecContext->sample_rate;
            _pFrame->nb_samples = _frameSize;
            ret = ffmpeg.av_channel_layout_copy(&_pFrame->ch_layout, &_pCodecContext->ch_layout);
            if (ret >= 0)
            {
                ret = ffmpeg.av_frame_get_buffer(_pFrame, 0);
            }
            if (ret < 0)
            {
                throw new Exception($"Failed to allocate the audio frame buffer — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }

            _pFifo = ffmpeg.av_audio_fifo_alloc(_pCodecContext->sample_fmt, audio.Channels, _frameSize);
            if (_pFifo == null)
            {
                throw new Exception("Failed to allocate the audio FIFO.");
            }

            // Same layout and rate on both sides: swr only turns interleaved input into the
            // encoder's sample format.
            SwrContext* swr = null;
            ret = ffmpeg.swr_alloc_set_opts2(&swr,
                &_pCodecContext->ch_layout, _pCodecContext->sample_fmt, _pCodecContext->sample_rate,
                &_pCodecContext->ch_layout, audio.InputSampleFormat, audio.SampleRate,
                0, null);
            _pSwrContext = swr;
            if (ret >= 0)
            {
                ret = ffmpeg.swr_init(_pSwrContext);
            }
            if (ret < 0)
            {
                throw new Exception($"Failed to set up the audio resampler — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
            }

            InputBytesPerSample = ffmpeg.av_get_bytes_per_sample(audio.InputSampleFormat) * audio.Channels;
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// The input's format when the encoder takes it (as libopus takes float), otherwise the first
    /// one the encoder lists (FLTP for FFmpeg's AAC and Opus encoders).
    /// </summary>
    private static AVSampleFormat ChooseSampleFormat(AVCodec* codec, AVSampleFormat input)
    {
        void* configs = null;
        int count = 0;
        ffmpeg.avcodec_get_supported_config(null, codec, AVCodecConfig.AV_CODEC_CONFIG_SAMPLE_FORMAT, 0, &configs, &count);
        var formats = new ReadOnlySpan<AVSampleFormat>(configs, count);
        // An empty list means the encoder takes any format.
        return formats.IsEmpty || formats.Contains(input) ? input : formats[0];
    }

    /// <summary>
    /// Encodes numSamples samples per channel of interleaved input and writes every full frame.
    /// </summary>
    public void Write(byte* data, int numSamples)
    {
        ResampleIntoFifo(&data, numSamples);
        while (ffmpeg.av_audio_fifo_size(_pFifo) >= _frameSize)
        {
            SendFrameFromFifo(_frameSize);
        }
    }

    /// <summary>
    /// Encodes what swr and the FIFO still hold, the remainder as a short last frame, then drains
    /// the encoder.
    /// </summary>
    public void Flush()
    {
        ResampleIntoFifo(null, 0);
        int available;
        while ((available = ffmpeg.av_audio_fifo_size(_pFifo)) > 0)
        {
            SendFrameFromFifo(Math.Min(available, _frameSize));
        }
        FFmpegOutput.SendFrameAndWritePackets(_pFormatContext, _pCodecContext, _pStream, _pPacket, null);
    }

    /// <summary>
    /// Converts inputSamples samples per channel into the FIFO; a null input with 0 samples takes
    /// out what swr has buffered.
    /// </summary>
    private void ResampleIntoFifo(byte** input, int inputSamples)
    {
        int capacity = ffmpeg.swr_get_out_samples(_pSwrContext, inputSamples);
        if (capacity <= 0) return;

        byte** converted = null;
        int ret = ffmpeg.av_samples_alloc_array_and_samples(&converted, null, _pCodecContext->ch_layout.nb_channels,
                                                            capacity, _pCodecContext->sample_fmt, 0);
        if (ret < 0)
        {
            throw new Exception($"Failed to allocate the audio conversion buffer — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
        }

        try
        {
            int count = ffmpeg.swr_convert(_pSwrContext, converted, capacity, input, inputSamples);
            if (count < 0)
            {
                throw new Exception($"Failed to convert audio samples — {PNGSequenceEncoder.GetFFmpegErrorString(count)} (Code: {count})");
            }
            if (ffmpeg.av_audio_fifo_write(_pFifo, (void**)converted, count) < count)
            {
                throw new Exception("Failed to queue converted audio samples in the FIFO.");
            }
        }
        finally
        {
            // One allocation holds every plane; the pointer array is allocated separately.
            ffmpeg.av_freep(&converted[0]);
            ffmpeg.av_freep(&converted);
        }
    }

    /// <summary>
    /// Moves count samples per channel from the FIFO into the frame, stamps it and encodes it.
    /// </summary>
    private void SendFrameFromFifo(int count)
    {
        // The encoder may still hold a reference to the previous frame's buffer.
        int ret = ffmpeg.av_frame_make_writable(_pFrame);
        if (ret < 0)
        {
            throw new Exception($"Failed to make the audio frame writable — {PNGSequenceEncoder.GetFFmpegErrorString(ret)} (Code: {ret})");
        }

        _pFrame->nb_samples = count;
        if (ffmpeg.av_audio_fifo_read(_pFifo, (void**)_pFrame->extended_data, count) < count)
        {
            throw new Exception("Failed to read audio samples from the FIFO.");
        }

        _pFrame->pts = _sampleIndex;
        _sampleIndex += count;
        FFmpegOutput.SendFrameAndWritePackets(_pFormatContext, _pCodecContext, _pStream, _pPacket, _pFrame);
    }

    /// <summary>
    /// Frees the encoder, resampler, FIFO, frame and packet. The stream belongs to the container,
    /// which its owner frees. Calling it again does nothing.
    /// </summary>
    public void Dispose()
    {
        if (_pSwrContext != null)
        {
            // swr_free takes a pointer-to-pointer, so a local is passed and the field is cleared
            // separately.
            SwrContext* swr = _pSwrContext;
            ffmpeg.swr_free(&swr);
            _pSwrContext = null;
        }

        if (_pFifo != null)
        {
            ffmpeg.av_audio_fifo_free(_pFifo);
            _pFifo = null;
        }

        if (_pFrame != null)
        {
            AVFrame* frame = _pFrame;
            ffmpeg.av_frame_free(&frame);
            _pFrame = null;
        }

        if (_pPacket != null)
        {
            AVPacket* packet = _pPacket;
            ffmpeg.av_packet_free(&packet);
            _pPacket = null;
        }

        if (_pCodecContext != null)
        {
            AVCodecContext* codecCtx = _pCodecContext;
            // Frees under the same static lock the encoders open under.
            lock (PNGSequenceEncoder.CodecOpenLock)
            {
                ffmpeg.avcodec_free_context(&codecCtx);
            }
            _pCodecContext = null;
        }

        _pStream = null;
    }
}
