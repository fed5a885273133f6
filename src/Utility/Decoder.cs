using System.Text;
using System.IO;

namespace DALRORO.Utility
{
	// A-la-Huffman-style string-coding

	// This class decodes a given huffman tree.
	internal class Decoder
	{
		#region Interesting members

        public delegate void StringDecodedHandler(string s);
        
        /// <summary>
        /// Input is an Int32 token count, then the tree, then path bits. A count of 0 returns
        /// before the tree is read, and handler runs once per token.
        /// </summary>
        public void Decode(byte[] encoded, StringDecodedHandler handler)
		{
			MemoryStream writeStream = new MemoryStream(encoded);
			BinaryReader reader = new BinaryReader(writeStream);

			int count = reader.ReadInt32();
			if (count == 0)
				return;
			
			// decode the huffman tree
			HuffmanNode root = HuffmanNode.ReadTree(reader);
			
			// handle the degenerate case, where there is only a single token
			if (root.Token != null)
			{
				int c;
				for(c=0; c < count; c++)
				{
					// A root that is a leaf needs no bits, so the body is not read.
					handler(root.Token);
				}
				return;
			}

			// decode the compressed huffman body
			HuffmanNode cur = root;
			while (true)
			{
				// Reading past the end of the data throws EndOfStreamException.
				byte next = reader.ReadByte();

				// 1 - get next bit
				for(int i=0; i<8; i++)
				{
				   // 2 - navigate thru the tree
					byte mask = (byte) (1 << i);
					if ((next & mask) == 0)
					{
						cur = cur.Bit0;
					}
					else
					{
						cur = cur.Bit1;
					}

					// 3 - check if we reached end of path
					if (cur.Token != null)
					{
						// 4 - emit the token
						handler(cur.Token);
                        
                        // 5 - break when we have decoded enough
						count--;
						if (count == 0)
							return;
						
						// 6 - reset to the root
						cur = root;
					}
				}
			}
		}
		#endregion
	}
}
