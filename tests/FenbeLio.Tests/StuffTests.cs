/*
 * Checks three helpers in Stuff. They are the WAV header written before raw audio, in-place
 * normalisation of 16-bit samples held as bytes, and the test that a records folder path is
 * usable.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FenbeLio.Internals;
using Xunit;

namespace FenbeLio.Tests
{
    public class StuffTests
    {
        [Fact]
        public void WavHeaderDescribes16BitMono8000HzPcm()
        {
            // 16000 is the audio data size in bytes: one second of 8000 samples at 2 bytes each.
            BinaryReader reader = new BinaryReader(new MemoryStream(Stuff.CreateWavHeader(16000)));

            Assert.Equal(44, reader.BaseStream.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            // The RIFF size counts everything after this field: the 36 remaining header bytes plus
            // the data.
            Assert.Equal(36 + 16000, reader.ReadInt32());
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(reader.ReadBytes(8)));
            Assert.Equal(16, reader.ReadInt32());
            Assert.Equal(1, reader.ReadInt16());
            Assert.Equal(1, reader.ReadInt16());
            // Byte rate is 8000 samples × 2 bytes × 1 channel = 16000, and block align is 2 bytes
            // per sample.
            Assert.Equal(8000, reader.ReadInt32());
            Assert.Equal(16000, reader.ReadInt32());
            Assert.Equal(2, reader.ReadInt16());
            Assert.Equal(16, reader.ReadInt16());
            Assert.Equal("data", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            Assert.Equal(16000, reader.ReadInt32());
        }

        [Fact]
        public void NormalizeRaisesAQuietSignalToThePeakAndLeavesSilence()
        {
            short[] quiet = { 0, 1000, -500, 250, -1000 };
            // Normalize works on raw bytes, so the samples are packed two bytes each and read back
            // the same way.
            byte[] data = quiet.SelectMany(s => BitConverter.GetBytes(s)).ToArray();
            byte[] silence = new byte[10];

            Stuff.Normalize(data);
            // All-zero input has no peak to scale by and must come back unchanged.
            Stuff.Normalize(silence);

            short[] result = Enumerable.Range(0, quiet.Length).Select(i => BitConverter.ToInt16(data, i * 2)).ToArray();
            // The loudest magnitude, 1000, is raised to 30000, a factor of 30 applied to every
            // sample; for example, -500 becomes -15000.
            Assert.Equal(new short[] { 0, 30000, -15000, 7500, -30000 }, result);
            Assert.All(silence, b => Assert.Equal(0, b));
        }

        [Fact]
        public void RecordsFolderMustBeARootedValidPath()
        {
            // Only an absolute path passes: an empty string, a relative name and a path with an
            // embedded null character all fail.
            Assert.True(Stuff.IsPathValid(Path.GetTempPath()));
            Assert.False(Stuff.IsPathValid(""));
            Assert.False(Stuff.IsPathValid("Records"));
            Assert.False(Stuff.IsPathValid(Path.GetTempPath() + "Rec\0ords"));
        }
    }
}
