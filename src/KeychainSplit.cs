using System;
using System.Collections.Generic;
using System.IO;

namespace Keychain
{
    /// <summary>
    /// Reads and writes keychain contents item by item, keeping each item's raw bytes.
    /// </summary>
    internal static class KeychainSplit
    {
        /// <summary>One item's raw bytes, with the version it was written at and its hash.</summary>
        internal struct Span { public int Version, Hash; public byte[] Bytes; }

        /// <summary>
        /// Build writes this number at the head of a package, and ReadItems rejects anything below
        /// 108.
        /// </summary>
        internal readonly static int CurrentVersion = 110;

        /// <summary>Items inside an interior package; consumes the package.</summary>
        internal static List<Span> ReadItems(ZPackage pkg, out int version)
        {
            version = pkg.ReadInt();
            if (version < 108) throw new InvalidDataException("old keychain format " + version);
            int n = pkg.ReadUShort();
            // The package's full buffer; the item bytes are sliced out of it between read
            // positions.
            byte[] bytes = pkg.GetArray();
            var items = new List<Span>(n);
            for (int i = 0; i < n; i++)
            {
                int start = pkg.GetPos();
                // Each item is parsed only to find its extent and hash; its bytes are then kept
                // verbatim.
                int hash = ItemDrop.ItemData.Load(pkg, (Version.Item)version).Item1;
                int end = pkg.GetPos();
                // Items with hash 0 are read past, so the stream stays aligned, but they are
                // dropped.
                if (hash != 0)
                {
                    var b = new byte[end - start];
                    Array.Copy(bytes, start, b, 0, b.Length);
                    items.Add(new Span { Version = version, Hash = hash, Bytes = b });
                }
            }
            return items;
        }

        /// <summary>Items back into an interior package at <paramref name="version"/>.</summary>
        internal static ZPackage Build(int version, List<Span> items)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
            {
                // The layout must mirror ReadItems: version, 16-bit count, then the item bytes
                // back to back with no length prefixes.
                writer.Write(version);
                writer.Write((ushort)items.Count);
                foreach (var s in items) writer.Write(s.Bytes);
                writer.Flush();
                return new ZPackage(stream.ToArray());
            }
        }

        /// <summary>Packs items together with their version and hash.</summary>
        internal static ZPackage WriteHidden(List<Span> items)
        {
            var pkg = new ZPackage();
            // Each item keeps its own version, so a mix of versions survives the round trip.
            pkg.Write(items.Count);
            foreach (var s in items)
            {
                pkg.Write(s.Version);
                pkg.Write(s.Hash);
                pkg.Write(s.Bytes);
            }
            return pkg;
        }

        internal static List<Span> ReadHidden(ZPackage pkg)
        {
            int n = pkg.ReadInt();
            var items = new List<Span>(n);
            for (int i = 0; i < n; i++)
                items.Add(new Span { Version = pkg.ReadInt(), Hash = pkg.ReadInt(), Bytes = pkg.ReadByteArray() });
            return items;
        }
    }
}
