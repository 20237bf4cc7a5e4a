using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using FenbeLio.DTMFManager;

namespace FenbeLio.Internals
{
    /// <summary>
    /// Small helpers shared by the windows and the recording code.
    /// </summary>
    internal static class Stuff
    {
        private const int SampleRate = 8000;
        private const short BitsPerSample = 16;
        private const int NormalizePeak = 30000;

        /// <summary>
        /// The 44-byte header of a PCM WAV file holding dataLength bytes of 16-bit mono audio at
        /// 8000 Hz.
        /// </summary>
        public static byte[] CreateWavHeader(int dataLength)
        {
            short blockAlign = BitsPerSample / 8;
            MemoryStream ms = new MemoryStream(44);
            using (BinaryWriter writer = new BinaryWriter(ms))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + dataLength);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1); // PCM
                writer.Write((short)1); // mono
                writer.Write(SampleRate);
                writer.Write(SampleRate * blockAlign);
                writer.Write(blockAlign);
                writer.Write(BitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataLength);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Scales 16-bit little-endian samples in place so the loudest one reaches NormalizePeak.
        /// Silence, where every sample is zero, is left as it is.
        /// </summary>
        public static void Normalize(byte[] data)
        {
            short[] samples = DTMF.ToSamples(data, data.Length);
            int peak = 0;
            foreach (short sample in samples)
            {
                peak = Math.Max(peak, Math.Abs((int)sample));
            }
            if (peak == 0)
            {
                return;
            }

            double gain = (double)NormalizePeak / peak;
            for (int i = 0; i < samples.Length; i++)
            {
                int value = (int)Math.Round(samples[i] * gain);
                data[i * 2] = (byte)value;
                data[i * 2 + 1] = (byte)(value >> 8);
            }
        }

        /// <summary>
        /// True when the point lies on the virtual screen, which spans every monitor.
        /// </summary>
        public static bool CheckWindowPosition(double left, double top)
        {
            return left >= SystemParameters.VirtualScreenLeft &&
                   top >= SystemParameters.VirtualScreenTop &&
                   left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth &&
                   top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight;
        }

        /// <summary>
        /// Opens a new message in the user's mail program through a mailto: link.
        /// </summary>
        public static void SendEmail(string to, string subject, string body)
        {
            Process.Start("mailto:" + to + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
        }

        public static void ClipboardSetText(string text)
        {
            Clipboard.SetText(text);
        }

        /// <summary>
        /// A folder path is valid when it is rooted and holds no characters that paths may not
        /// contain.
        /// </summary>
        public static bool IsPathValid(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                   path.IndexOfAny(Path.GetInvalidPathChars()) == -1 &&
                   Path.IsPathRooted(path);
        }
    }
}
