#!/usr/bin/env bash
# Puts the FFmpeg 7.1 shared libraries (libavcodec.so.61, libavformat.so.61, libavutil.so.59,
# libswresample.so.5, libswscale.so.8) into DIR, usually the game folder's UserLibs. This
# machine's Debian release serves FFmpeg 5.1 only, so they are built once from the next release's
# (trixie's) ffmpeg source package, fetched with a private apt configuration, and kept in a cache
# outside the repository (FFMPEG_CACHE, by default ~/.cache/ffmpeg-7.1).
#
#   .ci/ffmpeg.sh DIR
set -euo pipefail
dest=$(realpath -m -- "${1:?usage: ffmpeg.sh DIR}")
cache=${FFMPEG_CACHE:-$HOME/.cache/ffmpeg-7.1}
libs="libavcodec libavformat libavutil libswresample libswscale"

export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq build-essential pkg-config xz-utils \
    libx264-dev libx265-dev libvpx-dev libsvtav1enc-dev libaom-dev >/dev/null

if [ ! -e "$cache/lib/libavcodec.so.61" ]; then
    # The Debian mirror this machine already uses, from its one-line or deb822 sources.
    uri=$( (grep -hE '^\s*deb\s' /etc/apt/sources.list /etc/apt/sources.list.d/*.list 2>/dev/null \
                | grep -v security | awk '{ for (i = 2; i <= NF; i++) if ($i ~ /^[a-z]+:\/\//) { print $i; exit } }';
            grep -hE '^URIs:' /etc/apt/sources.list.d/*.sources 2>/dev/null | grep -v security | awk '{ print $2 }') \
          | grep -m1 -i debian)
    [ -n "$uri" ] || { echo "no Debian mirror found in the apt sources" >&2; exit 1; }

    work=$(mktemp -d)
    trap 'rm -rf "$work"' EXIT
    mkdir -p "$work/parts" "$work/lists/partial" "$work/cache/archives/partial"
    echo "deb-src $uri trixie main" > "$work/sources.list"
    apt_private=(-o Dir::Etc::SourceList="$work/sources.list" -o Dir::Etc::SourceParts="$work/parts"
                 -o Dir::State::Lists="$work/lists" -o Dir::Cache="$work/cache")
    apt-get "${apt_private[@]}" update -qq
    (cd "$work" && apt-get "${apt_private[@]}" source --download-only ffmpeg)
    tar -xf "$work"/ffmpeg_*.orig.tar.xz -C "$work"
    cd "$work"/ffmpeg-*/

    ./configure --prefix="$cache" \
        --enable-shared --disable-static --disable-programs --disable-doc --disable-avdevice --disable-avfilter \
        --disable-postproc --disable-x86asm --enable-gpl --enable-libx264 --enable-libx265 --enable-libvpx \
        --enable-libsvtav1 --enable-libaom --disable-everything --enable-protocol=file \
        --enable-encoder=png,aac,opus,libx264,libx265,libvpx_vp9,libsvtav1,libaom_av1 \
        --enable-decoder=png,mp3,mp3float,vorbis,opus,flac,aac,pcm_s16le,pcm_s24le,pcm_f32le,h264,hevc,vp8,vp9,av1,mpeg4 \
        --enable-muxer=mp4,mov,matroska,webm,avi,ipod,opus,image2 \
        --enable-demuxer=mov,matroska,avi,mp3,ogg,wav,flac,aac \
        --enable-parser=h264,hevc,aac,mpegaudio,vorbis,opus,flac,vp8,vp9,av1
    make -j2
    make install
fi

mkdir -p "$dest"
for lib in $libs; do
    cp -a "$cache"/lib/"$lib".so.* "$dest"/
done
echo "FFmpeg 7.1 libraries in $dest"
