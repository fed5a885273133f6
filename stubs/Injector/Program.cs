// Stand-in for the resource step of the profiler's instrumentation tool, which is not part of this
// code. It reads a method list and writes the two resources that the runtime reads at start-up:
// names.bin (the method names, Huffman-coded as DALRORO.Utility.Decoder and HuffmanNode read them)
// and hide.bin (Int32 count, then the Int32 handles of the methods hidden at runtime).
//
// Method list: one method a line, "Type Method ParameterType...", separated by blanks; a line that
// starts with [HideAtRuntime] marks a method hidden at runtime; blank lines and lines starting with
// # are skipped. A method's handle is its place in the list, counted from 0.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALRORO.Utility;

namespace DALRORO.Injector
{
    static class Program
    {
        const string HideMark = "[HideAtRuntime]";

        static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Injector <method list> <names.bin> <hide.bin>");
                return 2;
            }

            List<string> tokens = new List<string>();
            List<int> hidden = new List<int>();
            int handle = 0;
            foreach (string raw in File.ReadAllLines(args[0]))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith(HideMark))
                {
                    hidden.Add(handle);
                    line = line.Substring(HideMark.Length);
                }
                tokens.AddRange(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                tokens.Add(".");
                handle++;
            }

            using (BinaryWriter writer = new BinaryWriter(File.Create(args[1])))
                WriteNames(writer, tokens);
            using (BinaryWriter writer = new BinaryWriter(File.Create(args[2])))
            {
                writer.Write(hidden.Count);
                foreach (int h in hidden)
                    writer.Write(h);
            }
            Console.WriteLine("Injector: {0} methods, {1} hidden at runtime", handle, hidden.Count);
            return 0;
        }

        /// <summary>
        /// Int32 token count, the tree in pre-order (true and the token for a leaf, false and both
        /// subtrees for an inner node), then each token's path, lowest bit of each byte first.
        /// </summary>
        static void WriteNames(BinaryWriter writer, List<string> tokens)
        {
            writer.Write(tokens.Count);
            if (tokens.Count == 0)
                return;

            PriorityQueue<HuffmanNode, int> queue = new PriorityQueue<HuffmanNode, int>();
            foreach (IGrouping<string, string> group in tokens.GroupBy(t => t))
                queue.Enqueue(new HuffmanNode { Token = group.Key }, group.Count());
            while (queue.Count > 1)
            {
                HuffmanNode bit0, bit1;
                int weight0, weight1;
                queue.TryDequeue(out bit0, out weight0);
                queue.TryDequeue(out bit1, out weight1);
                queue.Enqueue(new HuffmanNode { Bit0 = bit0, Bit1 = bit1 }, weight0 + weight1);
            }
            HuffmanNode root = queue.Dequeue();
            WriteTree(writer, root);

            Dictionary<string, bool[]> paths = new Dictionary<string, bool[]>();
            CollectPaths(root, new List<bool>(), paths);
            int bit = 0;
            byte current = 0;
            foreach (string token in tokens)
            {
                foreach (bool one in paths[token])
                {
                    if (one)
                        current |= (byte)(1 << bit);
                    if (++bit == 8)
                    {
                        writer.Write(current);
                        current = 0;
                        bit = 0;
                    }
                }
            }
            if (bit > 0)
                writer.Write(current);
        }

        static void WriteTree(BinaryWriter writer, HuffmanNode node)
        {
            writer.Write(node.Token != null);
            if (node.Token != null)
            {
                writer.Write(node.Token);
                return;
            }
            WriteTree(writer, node.Bit0);
            WriteTree(writer, node.Bit1);
        }

        static void CollectPaths(HuffmanNode node, List<bool> path, Dictionary<string, bool[]> paths)
        {
            if (node.Token != null)
            {
                paths[node.Token] = path.ToArray();
                return;
            }
            path.Add(false);
            CollectPaths(node.Bit0, path, paths);
            path[path.Count - 1] = true;
            CollectPaths(node.Bit1, path, paths);
            path.RemoveAt(path.Count - 1);
        }
    }
}
