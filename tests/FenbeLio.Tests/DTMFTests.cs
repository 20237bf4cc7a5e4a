/*
 * Feeds synthetic keypad tones to DTMF: each of the sixteen row and column pairs must decode to
 * its key, while silence, a lone off-grid tone and a single row tone must give no key.
 */
using System;
using System.Linq;
using FenbeLio.DTMFManager;
using Xunit;

namespace FenbeLio.Tests
{
    public class DTMFTests
    {
        /// <summary>
        /// One 320-byte block of 16-bit audio at 8000 Hz, as WaitDTMFPhone reads it.
        /// </summary>
        private static short[] Block(params double[] frequencies)
        {
            // 160 samples is 20 ms at 8000 Hz; each frequency adds a sine of amplitude 6000, so a
            // two-tone key peaks at 12000 and fits in a short.
            byte[] buffer = Enumerable.Range(0, 160)
                .Select(n => (short)frequencies.Sum(f => 6000 * Math.Sin(2 * Math.PI * f * n / 8000)))
                .SelectMany(s => BitConverter.GetBytes(s)).ToArray();
            return DTMF.ToSamples(buffer, buffer.Length);
        }

        [Fact]
        public void EveryKeyDecodes()
        {
            double[] rows = { 697, 770, 852, 941 };
            double[] columns = { 1209, 1336, 1477, 1633 };
            string[] keys = { "123A", "456B", "789C", "*0#D" };

            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    Assert.Equal(keys[r][c], DTMF.Decode(Block(rows[r], columns[c])));
                }
            }
        }

        [Fact]
        public void SilenceAndLoneTonesAreNoKey()
        {
            Assert.True(DTMF.IsSilence(Block()));
            Assert.False(DTMF.IsSilence(Block(1000)));
            // A 1000 Hz tone is loud enough to pass the silence check yet falls on no row or
            // column.
            Assert.Equal((char)0, DTMF.Decode(Block(1000)));
            Assert.Equal((char)0, DTMF.Decode(Block(697)));
        }
    }
}
