using System;
using System.IO;

namespace Dornenor.Core {
    /// <summary>
    /// The wave coding inside ".csr" sound containers: a RIFF/WAVE file whose 16-bit PCM sample
    /// data is stored as differences, each sample minus the previous sample of the same channel
    /// (wrapping in 16 bits), which compresses far better than raw samples. Every other chunk is
    /// stored as is. Decode writes the plain wave file.
    /// </summary>
    public static class CustomWaveCoder {
        private const uint Riff = 0x46464952; // "RIFF"
        private const uint Wave = 0x45564157; // "WAVE"
        private const uint Fmt = 0x20746d66;  // "fmt "
        private const uint Data = 0x61746164; // "data"

        /// <summary>
        /// Reads the coded wave from the current position of input to its end and writes the
        /// plain wave to output, which is left positioned at 0.
        /// </summary>
        public static void Decode(Stream input, Stream output) {
            var reader = new BinaryReader(input);
            var writer = new BinaryWriter(output);
            var startOfOutput = output.Position;

            if (input.Length - input.Position < 12) {
                throw new InvalidDataException("Wave data is too short.");
            }
            var riff = reader.ReadUInt32();
            var riffSize = reader.ReadUInt32();
            var wave = reader.ReadUInt32();
            if (riff != Riff || wave != Wave) {
                throw new InvalidDataException("Wave data has no RIFF/WAVE header.");
            }
            writer.Write(riff);
            writer.Write(riffSize);
            writer.Write(wave);

            int channels = 0;
            int bitsPerSample = 0;
            int formatTag = 0;

            while (input.Length - input.Position >= 8) {
                var id = reader.ReadUInt32();
                var size = reader.ReadUInt32();
                if (size > input.Length - input.Position) {
                    throw new InvalidDataException("Wave chunk runs past the end of the data.");
                }
                var body = reader.ReadBytes((int)size);
                if (id == Fmt) {
                    if (body.Length < 16) {
                        throw new InvalidDataException("Wave format chunk is too short.");
                    }
                    formatTag = BitConverter.ToUInt16(body, 0);
                    channels = BitConverter.ToUInt16(body, 2);
                    bitsPerSample = BitConverter.ToUInt16(body, 14);
                } else if (id == Data) {
                    // PCM (1) or extensible (0xfffe) with 16-bit samples carries the differences.
                    if ((formatTag == 1 || formatTag == 0xfffe) && bitsPerSample == 16 && channels > 0) {
                        UndoDifferences(body, channels);
                    }
                }
                writer.Write(id);
                writer.Write(size);
                writer.Write(body);
                // Chunks are padded to an even length.
                if ((size & 1) != 0 && input.Position < input.Length) {
                    writer.Write(reader.ReadByte());
                }
            }

            writer.Flush();
            output.Position = startOfOutput;
        }

        private static void UndoDifferences(byte[] samples, int channels) {
            var previous = new short[channels];
            var count = samples.Length / 2;
            for (var i = 0; i < count; i++) {
                var channel = i % channels;
                var difference = (short)(samples[2 * i] | (samples[2 * i + 1] << 8));
                var value = unchecked((short)(previous[channel] + difference));
                previous[channel] = value;
                samples[2 * i] = (byte)value;
                samples[2 * i + 1] = (byte)(value >> 8);
            }
        }
    }
}
