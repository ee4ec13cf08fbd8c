/*
 * Moves audio between a capture side and a playback side as validated packets. WasapiRemoteAudio
 * records the default speaker output by loopback, or the default microphone, into a ring buffer
 * that holds half a second. Each Read drains that buffer into one AudioPacket tagged with the
 * device format. AudioPlayback checks each packet and feeds it to a shared-mode WASAPI output,
 * rebuilding the output when the format changes. Errors raised on NAudio callbacks are stored and
 * rethrown by the next Read or Add.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace RemotePC;

public sealed record AudioFormat(int Rate, int Bits, int Channels, bool Float)
{
    /// <summary>
    /// Bytes per frame: stereo 16-bit gives 2 * 2 = 4, so 48000 Hz gives 192000 bytes per second.
    /// </summary>
    public int BlockAlign => Channels * (Bits / 8);
    public int BytesPerSecond => Rate * BlockAlign;

    public void Validate()
    {
        // Float is accepted only at 32 bits, the only float layout ToWaveFormat builds.
        if (Rate is < 8000 or > 192000 || Channels is < 1 or > 8 || Bits is not (16 or 24 or 32)
            || Float && Bits != 32)
            throw new InvalidDataException(L.T("Format audio nesuportat."));
    }

    public WaveFormat ToWaveFormat()
    {
        Validate();
        return Float
            ? WaveFormat.CreateIeeeFloatWaveFormat(Rate, Channels)
            : new WaveFormat(Rate, Bits, Channels);
    }
}

public sealed record AudioPacket(AudioFormat Format, byte[] Data)
{
    public void Validate()
    {
        if (Format is null || Data is null)
            throw new InvalidDataException(L.T("Pachet audio incomplet."));
        Format.Validate();
        // A packet must be whole frames and at most half a second; at 48000 Hz stereo 16-bit that
        // is 96000 bytes.
        if (Data.Length > Format.BytesPerSecond / 2 || (Data.Length % Format.BlockAlign) != 0)
            throw new InvalidDataException(L.T("Pachet audio invalid."));
    }
}

/// <summary>
/// Accepts only Off; any other source, and every Read, throws.
/// </summary>
sealed class UnavailableAudio : IRemoteAudio
{
    public void SetSource(RemoteAudioSource source)
    {
        if (source != RemoteAudioSource.Off)
            throw new InvalidOperationException(L.T("Această gazdă nu oferă audio. Actualizează ValnoZa."));
    }

    public AudioPacket Read() => throw new InvalidOperationException(L.T("Audio oprit."));

    public void Stop() { }

    public void Dispose() { }
}

/// <summary>
/// A fixed-size ring that keeps the newest bytes and drops the oldest when full. Capacity must be a
/// multiple of alignment so no frame is cut at the wrap.
/// </summary>
public sealed class AudioRingBuffer
{
    readonly byte[] buffer;
    readonly int alignment;
    int start;
    int count;

    public AudioRingBuffer(int capacity, int alignment)
    {
        if (capacity <= 0 || alignment <= 0 || capacity % alignment != 0)
            throw new ArgumentException("Invalid audio buffer.");
        buffer = new byte[capacity];
        this.alignment = alignment;
    }

    public void Add(byte[] bytes, int length)
    {
        if (length < 0 || length > bytes.Length || length % alignment != 0)
            throw new InvalidDataException("Unaligned audio.");
        // Add runs on the capture callback and Drain runs from Read, so both lock the same array.
        lock (buffer)
        {
            // Input longer than the ring keeps only its last capacity bytes. Example: capacity 8,
            // count 6, adding 4 gives overflow 2, so start moves on 2 and count drops to 4 before
            // the write.
            int sourceStart = Math.Max(0, length - buffer.Length);
            length -= sourceStart;
            int overflow = Math.Max(0, count + length - buffer.Length);
            start = (start + overflow) % buffer.Length;
            count -= overflow;
            int writeStart = (start + count) % buffer.Length;
            int first = Math.Min(length, buffer.Length - writeStart);
            Array.Copy(bytes, sourceStart, buffer, writeStart, first);
            Array.Copy(bytes, sourceStart + first, buffer, 0, length - first);
            count += length;
        }
    }

    public byte[] Drain()
    {
        lock (buffer)
        {
            var result = new byte[count];
            int first = Math.Min(count, buffer.Length - start);
            Array.Copy(buffer, start, result, 0, first);
            Array.Copy(buffer, 0, result, first, count - first);
            Array.Clear(buffer);
            start = count = 0;
            return result;
        }
    }
}

public sealed class WasapiRemoteAudio : IRemoteAudio
{
    WasapiCapture? capture;
    MMDevice? device;
    AudioRingBuffer? buffer;
    AudioFormat? format;
    volatile string? failure;

    public void SetSource(RemoteAudioSource source)
    {
        // Any running capture is stopped first, so at most one runs at a time.
        if (!Enum.IsDefined(source)) throw new ArgumentException(L.T("Sursă audio invalidă."));
        Stop();
        if (source == RemoteAudioSource.Off) return;
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.IsSystem)
            throw new System.UnauthorizedAccessException(L.T("Audio necesită sesiunea utilizatorului, nu LocalSystem."));

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            device = enumerator.GetDefaultAudioEndpoint(
                source == RemoteAudioSource.Speakers ? DataFlow.Render : DataFlow.Capture,
                Role.Multimedia);
            capture = source == RemoteAudioSource.Speakers
                ? new WasapiLoopbackCapture(device)
                : new WasapiCapture(device);
            var wave = capture.WaveFormat;
            if (wave.Encoding != WaveFormatEncoding.Pcm && wave.Encoding != WaveFormatEncoding.IeeeFloat)
                throw new InvalidOperationException(L.T("Formatul dispozitivului audio nu este PCM/float standard."));
            format = new AudioFormat(wave.SampleRate, wave.BitsPerSample, wave.Channels,
                wave.Encoding == WaveFormatEncoding.IeeeFloat);
            format.Validate();
            // Half a second of frames: at 48000 Hz stereo float, 24000 * 8 = 192000 bytes.
            var ring = new AudioRingBuffer(format.Rate / 2 * format.BlockAlign, format.BlockAlign);
            buffer = ring;
            failure = null;
            // The handler writes to the local ring, so late callbacks after Stop never reach a
            // newer buffer.
            capture.DataAvailable += (_, e) =>
            {
                try { ring.Add(e.Buffer, e.BytesRecorded); }
                catch { failure = L.T("Date audio invalide de la dispozitiv."); }
            };
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception is not null) failure = L.T("Dispozitiv audio indisponibil: ") + e.Exception.Message;
            };
            capture.StartRecording();
        }
        catch
        {
            // Releases whatever was partly set up before rethrowing.
            Stop();
            throw;
        }
    }

    public AudioPacket Read()
    {
        // Errors recorded by the capture callbacks are reported before the stopped check.
        if (failure is not null) throw new InvalidOperationException(failure);
        if (capture is null || format is null || buffer is null)
            throw new InvalidOperationException(L.T("Audio oprit."));
        return new AudioPacket(format, buffer.Drain());
    }

    public void Stop()
    {
        var stopping = capture;
        // The field is cleared before Dispose, and the finally block still releases the device and
        // buffer if Dispose throws.
        capture = null;
        try { stopping?.Dispose(); }
        finally
        {
            device?.Dispose();
            device = null;
            buffer?.Drain();
            buffer = null;
            format = null;
            failure = null;
        }
    }

    public void Dispose() => Stop();
}

sealed class AudioPlayback : IAudioPlayback
{
    BufferedWaveProvider? buffer;
    WasapiOut? output;
    AudioFormat? format;
    Exception? failure;

    public void Add(AudioPacket packet)
    {
        packet.Validate();
        if (failure is not null) throw new InvalidOperationException(L.T("Redarea audio a fost întreruptă."), failure);
        if (packet.Data.Length == 0) return;
        // Records compare by value, so only a real change of rate, bits, channels or float
        // rebuilds the output.
        if (format != packet.Format)
        {
            // Dispose also clears failure, so a new format starts clean.
            Dispose();
            format = packet.Format;
            buffer = new BufferedWaveProvider(format.ToWaveFormat())
            {
                BufferDuration = TimeSpan.FromMilliseconds(500),
                DiscardOnBufferOverflow = true,
                ReadFully = true,
            };
            output = new WasapiOut(AudioClientShareMode.Shared, 120);
            output.PlaybackStopped += (_, e) => { if (e.Exception is not null) failure = e.Exception; };
            output.Init(buffer);
            output.Play();
        }
        // When a packet would not fit, the queued audio is dropped instead of the new packet,
        // keeping delay short.
        if (buffer!.BufferedBytes + packet.Data.Length > buffer.BufferLength) buffer.ClearBuffer();
        buffer.AddSamples(packet.Data, 0, packet.Data.Length);
    }

    public void Dispose()
    {
        output?.Dispose(); output = null;
        buffer?.ClearBuffer(); buffer = null;
        format = null;
        failure = null;
    }
}
