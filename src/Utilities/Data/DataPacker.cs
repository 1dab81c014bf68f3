/*
 * Packs several byte arrays into one: the number of parts, each part's length (ints), then the
 * parts themselves. Unpack reads them back.
 */
using System.Collections.Generic;
using System.IO;

namespace Assets.Utilities.Data
{
    public static class DataPacker
    {
        public static byte[] Pack(List<byte[]> parts)
        {
            // Read only after the using block, because disposing the writer flushes it and closes
            // the stream. MemoryStream.ToArray still works once the stream is closed.
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                // BinaryWriter writes each int as 4 little-endian bytes. Parts of 3 and 5 bytes
                // therefore pack into 4 + 4 + 4 + 3 + 5 = 20 bytes.
                writer.Write(parts.Count);
                foreach (var part in parts)
                {
                    writer.Write(part.Length);
                }
                foreach (var part in parts)
                {
                    writer.Write(part);
                }
            }
            return stream.ToArray();
        }

        public static List<byte[]> Unpack(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                var lengths = new int[reader.ReadInt32()];
                for (var i = 0; i < lengths.Length; i++)
                {
                    lengths[i] = reader.ReadInt32();
                }

                var parts = new List<byte[]>(lengths.Length);
                foreach (var length in lengths)
                {
                    // ReadBytes gives fewer bytes than asked when the data runs out, so cut-off
                    // data yields a short last part. A cut-off header instead throws
                    // EndOfStreamException.
                    parts.Add(reader.ReadBytes(length));
                }
                return parts;
            }
        }
    }
}
