/*
 * Converts audio between byte forms and 16-bit sample arrays. ParseWav reads a RIFF WAV into mono
 * samples plus its sample rate, FromRawPcm16 and FromHex turn raw bytes or hex text into data,
 * Resample changes the rate by linear interpolation, and MakeWav writes mono 16-bit samples back
 * as a WAV. TestWav builds a fixed clip through MakeWav. The methods share no state.
 */
using System;
using System.IO;

namespace HostToolkit
{
    internal static class AiAudio
    {
        // WAV (PCM16, mono or multichannel folded) -> mono. Returns null when the format is unsupported.
        internal static short[] ParseWav(byte[] b, out int rate)
        {
            // Defaults to 24000 Hz when no fmt chunk is found before the data chunk.
            rate = 24000;
            if (b == null || b.Length < 44) return null;
            if (b[0] != (byte)'R' || b[1] != (byte)'I' || b[2] != (byte)'F' || b[3] != (byte)'F') return null;
            // Chunks start after the 12-byte RIFF header; each chunk is a 4-byte id, a 32-bit
            // little-endian size, and then the body.
            int i = 12;
            int ch = 1, bits = 16, fmt = 1;
            int dataPos = -1, dataLen = 0;
            while (i + 8 <= b.Length)
            {
                string id = ((char)b[i]).ToString() + (char)b[i + 1] + (char)b[i + 2] + (char)b[i + 3];
                long size = BitConverter.ToUInt32(b, i + 4);
                int body = i + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    fmt = BitConverter.ToUInt16(b, body);
                    ch = Math.Max(1, (int)BitConverter.ToUInt16(b, body + 2));
                    rate = (int)BitConverter.ToUInt32(b, body + 4);
                    // Bits per sample sits 14 bytes into the fmt body, after the format tag,
                    // channels, rate, byte rate and block align fields.
                    bits = BitConverter.ToUInt16(b, body + 14);
                }
                else if (id == "data")
                {
                    dataPos = body;
                    long avail = b.Length - body;
                    // Data length is clipped to the bytes actually present, so a truncated file
                    // still yields its available samples.
                    dataLen = (int)Math.Min(size, avail);
                    break;
                }
                // Stops walking when a chunk claims more bytes than the whole buffer, so a bad
                // size cannot jump past the end.
                if (size > b.Length) break;
                // Odd-sized chunks carry a pad byte; for example, size 5 advances by 6.
                i = body + (int)size + (int)(size & 1);
            }
            // Only 16-bit PCM (tag 1) or WAVE_FORMAT_EXTENSIBLE (0xFFFE) is accepted.
            if (dataPos < 0 || bits != 16 || (fmt != 1 && fmt != 0xFFFE)) return null;
            // For example, 4000 data bytes in stereo give 4000 / 4 = 1000 frames.
            int frames = dataLen / (2 * ch);
            short[] s = new short[frames];
            for (int k = 0; k < frames; k++)
            {
                int sum = 0;
                for (int c = 0; c < ch; c++) sum += BitConverter.ToInt16(b, dataPos + (k * ch + c) * 2);
                // Channels are folded by an integer average; for example, left 1000 and right -200
                // give 400.
                s[k] = (short)(sum / ch);
            }
            return s;
        }

        // PCM16 little-endian bytes -> samples
        internal static short[] FromRawPcm16(byte[] b)
        {
            if (b == null) return null;
            // An odd trailing byte is dropped.
            short[] s = new short[b.Length / 2];
            Buffer.BlockCopy(b, 0, s, 0, s.Length * 2);
            return s;
        }

        internal static byte[] MakeWav(short[] pcm, int rate)
        {
            int bytes = pcm.Length * 2;
            using (var ms = new MemoryStream(44 + bytes))
            using (var bw = new BinaryWriter(ms))
            {
                bw.Write(new[] { 'R', 'I', 'F', 'F' });
                // The RIFF size counts everything after its own field: 36 header bytes plus the
                // sample bytes.
                bw.Write(36 + bytes);
                bw.Write(new[] { 'W', 'A', 'V', 'E' });
                bw.Write(new[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)1);
                bw.Write(rate);
                // Byte rate is rate * 2 and block align is 2, because one mono 16-bit sample is 2
                // bytes.
                bw.Write(rate * 2);
                bw.Write((short)2);
                bw.Write((short)16);
                bw.Write(new[] { 'd', 'a', 't', 'a' });
                bw.Write(bytes);
                byte[] raw = new byte[bytes];
                Buffer.BlockCopy(pcm, 0, raw, 0, bytes);
                bw.Write(raw);
                return ms.ToArray();
            }
        }

        internal static byte[] FromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            // An odd final character is ignored, and any non-hex character makes the whole result
            // null. For example, "1aF0" gives 0x1A, 0xF0.
            int n = hex.Length / 2;
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++)
            {
                int hi = Nib(hex[i * 2]), lo = Nib(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                b[i] = (byte)(hi * 16 + lo);
            }
            return b;
        }

        private static int Nib(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        internal static short[] Resample(short[] src, int from, int to)
        {
            // Returns the same array instance when there is nothing to do or a rate is not
            // positive.
            if (src == null || from == to || from <= 0 || to <= 0) return src;
            // The long product avoids overflow; for example, 4800 samples from 48000 to 16000 Hz
            // give 1600 samples with step r = 3, so d[i] = src[3i].
            int n = (int)((long)src.Length * to / from);
            short[] d = new short[n];
            double r = (double)from / to;
            for (int i = 0; i < n; i++)
            {
                double p = i * r;
                int a = (int)p, b2 = Math.Min(src.Length - 1, a + 1);
                double f = p - a;
                if (a >= src.Length) break;
                d[i] = (short)(src[a] * (1 - f) + src[b2] * f);
            }
            return d;
        }

        // test clip: 1 s of a 440 Hz tone with light noise (16 kHz)
        internal static byte[] TestWav()
        {
            short[] pcm = new short[16000];
            // A fixed seed makes the noise, and so the clip, identical on every call.
            var rnd = new Random(3);
            for (int i = 0; i < pcm.Length; i++)
                pcm[i] = (short)(rnd.Next(-300, 300) + (int)(2000 * Math.Sin(i * 2 * Math.PI * 440 / 16000)));
            return MakeWav(pcm, 16000);
        }
    }
}
