using System;

namespace FenbeLio.DTMFManager
{
    /// <summary>
    /// Reads keypad tones from blocks of 16-bit audio at 8000 Hz. Each key is one row frequency
    /// plus one column frequency; the Goertzel algorithm measures the power at each of the eight.
    /// </summary>
    internal static class DTMF
    {
        private const int SampleRate = 8000;
        /// <summary>
        /// RMS level below which a block counts as silence.
        /// </summary>
        private const double SilenceLevel = 500;

        private static readonly double[] RowFrequencies = { 697, 770, 852, 941 };
        private static readonly double[] ColumnFrequencies = { 1209, 1336, 1477, 1633 };
        private static readonly char[,] Keys =
        {
            { '1', '2', '3', 'A' },
            { '4', '5', '6', 'B' },
            { '7', '8', '9', 'C' },
            { '*', '0', '#', 'D' }
        };

        /// <summary>
        /// Turns the first count bytes of buffer into 16-bit little-endian samples.
        /// </summary>
        public static short[] ToSamples(byte[] buffer, int count)
        {
            short[] samples = new short[count / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = (short)((buffer[i * 2 + 1] << 8) | buffer[i * 2]);
            }
            return samples;
        }

        public static bool IsSilence(short[] samples)
        {
            return Energy(samples) <= SilenceLevel * SilenceLevel * samples.Length;
        }

        /// <summary>
        /// The key whose row and column frequencies dominate the block, or (char)0 when no pair
        /// does.
        /// </summary>
        public static char Decode(short[] samples)
        {
            double energy = Energy(samples);
            int row = Dominant(samples, RowFrequencies, energy);
            int column = Dominant(samples, ColumnFrequencies, energy);
            if (row < 0 || column < 0)
            {
                return (char)0;
            }
            return Keys[row, column];
        }

        /// <summary>
        /// The index of the frequency that is at least four times stronger than the others of its
        /// group and carries a fair share of the block's energy, or -1. A clean key gives each of
        /// its two frequencies a power of energy * N / 4; a quarter of that is required.
        /// </summary>
        private static int Dominant(short[] samples, double[] frequencies, double energy)
        {
            int best = -1;
            double bestPower = 0;
            double secondPower = 0;
            for (int i = 0; i < frequencies.Length; i++)
            {
                double power = Goertzel(samples, frequencies[i]);
                if (power > bestPower)
                {
                    secondPower = bestPower;
                    bestPower = power;
                    best = i;
                }
                else if (power > secondPower)
                {
                    secondPower = power;
                }
            }

            if (bestPower < energy * samples.Length / 16 || bestPower < secondPower * 4)
            {
                return -1;
            }
            return best;
        }

        private static double Goertzel(short[] samples, double frequency)
        {
            double coefficient = 2 * Math.Cos(2 * Math.PI * frequency / SampleRate);
            double s1 = 0;
            double s2 = 0;
            foreach (short sample in samples)
            {
                double s0 = sample + coefficient * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            return s1 * s1 + s2 * s2 - coefficient * s1 * s2;
        }

        private static double Energy(short[] samples)
        {
            double energy = 0;
            foreach (short sample in samples)
            {
                energy += (double)sample * sample;
            }
            return energy;
        }
    }
}
