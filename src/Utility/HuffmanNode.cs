using System.IO;

namespace DALRORO.Utility
{
	// One node of the tree that Decoder walks: a leaf holds a token, an inner node two children.
	internal class HuffmanNode
	{
		public string Token;
		public HuffmanNode Bit0;
		public HuffmanNode Bit1;

		/// <summary>
		/// The tree is stored in pre-order: a Boolean per node, true for a leaf followed by its
		/// token as a string, false for an inner node followed by its Bit0 and Bit1 subtrees.
		/// </summary>
		public static HuffmanNode ReadTree(BinaryReader reader)
		{
			HuffmanNode node = new HuffmanNode();
			if (reader.ReadBoolean())
			{
				node.Token = reader.ReadString();
			}
			else
			{
				node.Bit0 = ReadTree(reader);
				node.Bit1 = ReadTree(reader);
			}
			return node;
		}
	}
}
