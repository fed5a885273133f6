/*
 * Writes streams by hand in the names.bin layout and checks that Decoder returns the tokens in
 * order through its callback. That layout is a token count, the tree in pre-order, then the packed
 * path bits.
 */
using System.Collections.Generic;
using System.IO;
using DALRORO.Utility;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    public class DecoderTests
    {
        static List<string> Decode(byte[] bytes)
        {
            List<string> tokens = new List<string>();
            // Decode hands out tokens through a callback, and collecting them in a list lets each
            // test compare the whole sequence.
            new Decoder().Decode(bytes, tokens.Add);
            return tokens;
        }

        [Fact]
        public void DecodesTokensAlongTheTreePaths()
        {
            // Tree: 0 = "A", 10 = "B", 11 = "."; the body "A B . A" is 0,1,0,1,1,0 from the
            // lowest bit up: 0x1A.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // The count of 4 stops decoding after four tokens, so the two zero bits left in 0x1A
            // are not read as two more "A" tokens.
            writer.Write(4);
            writer.Write(false);
            writer.Write(true); writer.Write("A");
            writer.Write(false);
            writer.Write(true); writer.Write("B");
            writer.Write(true); writer.Write(".");
            writer.Write((byte)0x1A);

            Assert.Equal(new[] { "A", "B", ".", "A" }, Decode(stream.ToArray()));
        }

        [Fact]
        public void TreeOfOneTokenNeedsNoBody()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            // A lone leaf has an empty path, so three tokens take no bits and the stream ends
            // right after the tree.
            writer.Write(3);
            writer.Write(true); writer.Write("X");

            Assert.Equal(new[] { "X", "X", "X" }, Decode(stream.ToArray()));
        }
    }
}
