/*
 * Loads a WAV stream into a Clip and writes a Clip out as a stereo WAV. Reading walks the RIFF
 * chunks, keeps the fmt fields and the data bytes, and validates them together. It then turns each
 * frame into floats, copies mono into both channels and resamples both to BeatEngine.SampleRate.
 * Writing emits a fixed 44-byte header at the engine rate, then interleaved left/right samples.
 * Header is public, so other code can stream frames after it itself; the frame count passed in
 * must match what follows.
 */
using System;
using System.IO;
using System.Text;

namespace VeldeRel;

/// <summary>Strict WAV reader/writer: RIFF chunks are parsed by tag, accepting PCM/float/extensible audio.</summary>
internal static class WaveFiles
{
    public static Clip Read(Stream stream)
    {
        using var r = new BinaryReader(stream, Encoding.ASCII, true);
        if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("Bitte eine WAV-Datei im PCM- oder Float-Format wählen.");
        r.ReadUInt32();
        if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("Kein WAV-Audio.");
        int format = 0, channels = 0, rate = 0, bits = 0, block = 0;
        byte[]? data = null;
        while (stream.Position + 8 <= stream.Length)
        {
            // Chunks are padded to even length, so a chunk of size 3 is followed by the next tag 4
            // bytes later.
            string tag = new(r.ReadChars(4)); uint size = r.ReadUInt32(); long next = stream.Position + size + (size & 1);
            if (next > stream.Length) throw new InvalidDataException("Die WAV-Datei ist unvollständig.");
            if (tag == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Ungültiges WAV-Format.");
                format = r.ReadUInt16(); channels = r.ReadUInt16(); rate = r.ReadInt32(); r.ReadUInt32(); block = r.ReadUInt16(); bits = r.ReadUInt16();
                // For WAVE_FORMAT_EXTENSIBLE, this skips cbSize, the valid-bits field and the
                // channel mask. It then takes the first two bytes of the subformat GUID as the
                // real format code (1 for PCM, 3 for float).
                if (format == 65534 && size >= 40) { r.ReadUInt16(); r.ReadUInt16(); r.ReadUInt32(); format = r.ReadUInt16(); }
            }
            else if (tag == "data")
            {
                // This caps the allocation before reading at 30 seconds of 32-bit stereo at 192 kHz.
                // Duration is checked separately below.
                if (size > 46_080_000) throw new InvalidDataException("Sample zu groß: maximal 30 Sekunden, mono oder stereo.");
                data = r.ReadBytes((int)size);
            }
            stream.Position = next;
        }
        // The checks run after all chunks are read, so fmt may come before or after data. The
        // block alignment must equal channels × bytes per sample.
        if (data is null || !(format == 1 || format == 3) || (channels != 1 && channels != 2) || rate is < 8000 or > 192000 || !(bits is 8 or 16 or 24 or 32) || (format == 3 && bits != 32) || block != channels * (bits / 8))
            throw new InvalidDataException("Unterstützt: WAV mono/stereo, PCM 8/16/24/32 Bit oder Float 32 Bit, 8–192 kHz.");
        // A trailing partial frame is dropped by the integer division.
        int total = data.Length / block;
        if (total < 2 || total / (double)rate > 30) throw new InvalidDataException("Samples dürfen 30 Sekunden lang sein und müssen mindestens zwei Frames enthalten.");
        var first = new float[total]; var second = new float[total];
        int bytes = bits / 8;
        for (int i = 0; i < total; i++)
        {
            first[i] = Value(data, i * block, bits, format);
            second[i] = channels == 1 ? first[i] : Value(data, i * block + bytes, bits, format);
        }
        return new Clip { Name = "Eigenes Sample", Left = Resample(first, rate), Right = Resample(second, rate) };
    }

    private static float Value(byte[] b, int p, int bits, int format)
    {
        // Integer PCM is scaled to about ±1. 8-bit samples are unsigned around 128. 24-bit samples
        // are sign-extended by shifting left and back right: bytes 00 00 80 become -8388608, which
        // gives -1.0.
        double value = format == 3 ? BitConverter.ToSingle(b, p) :
            bits == 8 ? (b[p] - 128) / 128.0 :
            bits == 16 ? (short)(b[p] | b[p + 1] << 8) / 32768.0 :
            bits == 24 ? ((b[p] | b[p + 1] << 8 | b[p + 2] << 16) << 8 >> 8) / 8388608.0 :
            BitConverter.ToInt32(b, p) / 2147483648.0;
        if (double.IsNaN(value) || double.IsInfinity(value)) throw new InvalidDataException("Das Sample enthält ungültige Werte.");
        // Only float data can exceed ±1; it is clamped to ±4.
        return (float)Math.Max(-4, Math.Min(4, value));
    }

    private static float[] Resample(float[] input, int rate)
    {
        if (rate == BeatEngine.SampleRate) return input;
        int total = (int)Math.Round(input.Length * (double)BeatEngine.SampleRate / rate);
        var output = new float[total];
        // When downsampling, the sinc cutoff narrows by the rate ratio, times 0.94 for extra
        // margin. At a source rate twice the engine rate, scale is 0.47, and each output frame
        // advances two input frames.
        double scale = Math.Min(1, (double)BeatEngine.SampleRate / rate) * 0.94;
        for (int i = 0; i < total; i++)
        {
            double position = i * (double)rate / BeatEngine.SampleRate, sum = 0, weight = 0;
            int center = (int)position;
            for (int offset = -16; offset <= 16; offset++)
            {
                int source = center + offset;
                if (source < 0 || source >= input.Length) continue;
                double distance = (source - position) * scale;
                double window = Math.Abs(distance) < 1e-8 ? 1 : Math.Sin(Math.PI * distance) / (Math.PI * distance);
                // A raised-cosine taper across the 33 taps reaches zero at 17 frames from the
                // centre.
                double taper = 0.5 + 0.5 * Math.Cos(Math.PI * (source - position) / 17);
                double value = window * taper;
                sum += input[source] * value; weight += value;
            }
            // Dividing by the summed weights keeps the gain at 1 near the clip edges, where taps
            // are missing. The 0.01 floor avoids dividing by a near-zero sum.
            output[i] = (float)(sum / Math.Max(0.01, weight));
        }
        return output;
    }

    public static void Header(BinaryWriter writer, int frames, int bits)
    {
        int sampleBytes = bits / 8;
        // The RIFF size is 36 header bytes after the size field plus the data bytes, where each
        // frame holds two samples.
        writer.Write(Encoding.ASCII.GetBytes("RIFF")); writer.Write(36 + frames * 2 * sampleBytes); writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16); writer.Write((ushort)(bits == 32 ? 3 : 1)); writer.Write((ushort)2); writer.Write(BeatEngine.SampleRate); writer.Write(BeatEngine.SampleRate * 2 * sampleBytes);
        writer.Write((ushort)(2 * sampleBytes)); writer.Write((ushort)bits); writer.Write(Encoding.ASCII.GetBytes("data")); writer.Write(frames * 2 * sampleBytes);
    }

    public static void Write(Stream stream, Clip clip, int bits)
    {
        using var writer = new BinaryWriter(stream, Encoding.ASCII, true);
        Header(writer, clip.Count, bits);
        for (int i = 0; i < clip.Count; i++) { WriteValue(writer, clip.Left[i], bits); WriteValue(writer, clip.Right[i], bits); }
    }

    public static void WriteValue(BinaryWriter writer, float sample, int bits)
    {
        if (bits == 32) { writer.Write(sample); return; }
        // Any bits value other than 32 is written as three little-endian bytes. The clamp to just
        // under 1 keeps +1.0 from rounding to 8388608, which does not fit in 24 bits.
        int value = (int)Math.Round(Math.Max(-1, Math.Min(0.99999988, sample)) * 8388608.0);
        writer.Write((byte)value); writer.Write((byte)(value >> 8)); writer.Write((byte)(value >> 16));
    }
}
