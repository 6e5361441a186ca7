using System.Threading;

namespace ADOFAIRenderer.Util.Audio.Clip
{
    /// <summary>
    /// AudioSource 하나의 재생 위치와 루프 설정. 위치가 다른 청크로 넘어가거나 루프 설정이
    /// 바뀌면 소스에 알린다(`OnCursorMoved`).
    /// </summary>
    internal sealed class AudioCursor
    {
        private readonly AudioClipSource _source;
        private long _position; // 출력 샘플레이트 단위의 프레임 위치
        private volatile bool _loop;

        internal AudioCursor(AudioClipSource source, long position, bool loop)
        {
            _source = source;
            _position = position;
            _loop = loop;
        }

        public long Position
        {
            get => Interlocked.Read(ref _position);
            set
            {
                // This notifies only when the chunk index changes; with 2,097,152 frames per
                // chunk, moving from 2,000,000 to 2,100,000 notifies, but moving to 2,050,000 does
                // not.
                if (Interlocked.Exchange(ref _position, value) / _source.FramesPerChunk != value / _source.FramesPerChunk)
                    _source.OnCursorMoved();
            }
        }

        public bool Loop
        {
            get => _loop;
            // The loop flag decides whether the window wraps, so every change notifies, even when
            // the value is unchanged.
            set { _loop = value; _source.OnCursorMoved(); }
        }
    }
}
