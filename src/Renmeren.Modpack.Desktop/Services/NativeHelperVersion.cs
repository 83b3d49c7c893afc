/*
 * Reads the file version of a 64-bit native Windows executable by walking its PE resource
 * directory down to the version resource and decoding the fixed version block. Returns null when
 * the image has no resource table or no entry of that type. Files that are not PE32+ AMD64 images
 * without a CLR header, or whose version data is malformed, cause an InvalidDataException. Parser,
 * range and overflow errors are wrapped in that exception.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection.PortableExecutable;
using System.Text;

namespace Renmeren.Modpack.Desktop.Services;

internal static class NativeHelperVersion
{
    /// <summary>
    /// Offsets are relative to the start of the resource directory; an out-of-range read throws
    /// ArgumentOutOfRangeException, which Read wraps.
    /// </summary>
    private static ushort U16(int offset, ref ResourceTree tree)
        => BinaryPrimitives.ReadUInt16LittleEndian(tree.Tree.AsSpan(offset, 2));

    private static uint U32(int offset, ref ResourceTree tree)
        => BinaryPrimitives.ReadUInt32LittleEndian(tree.Tree.AsSpan(offset, 4));

    /// <summary>
    /// Reads a resource directory at offset: named and id entry counts sit at bytes 12 and 14, and
    /// 8-byte entries start at byte 16. Returns the first entry matching id, or the first entry
    /// when id is null. The high bit of its value marks a subdirectory and must match directory.
    /// Example: value 0x80000030 is a subdirectory at offset 0x30.
    /// </summary>
    private static int Entry(int offset, int? id, bool directory, ref ResourceTree tree, bool allowMissing = false)
    {
        int count = U16(offset + 12, ref tree) + U16(offset + 14, ref tree);
        for (int i = 0; i < count; i++)
        {
            int entry = checked(offset + 16 + i * 8);
            uint name = U32(entry, ref tree);
            uint value = U32(entry + 4, ref tree);
            if (id is not null && (int)name != id.Value) continue;
            if (((value & 0x80000000u) != 0) != directory) throw new InvalidDataException("Некоректна структура версії компонента.");
            return checked((int)(value & 0x7fffffff));
        }
        if (allowMissing) return -1;
        throw new InvalidDataException("Компонент не містить версії.");
    }

    internal static Version? Read(Stream stream)
    {
        try
        {
            using var image = new PEReader(stream, PEStreamOptions.LeaveOpen);
            var header = image.PEHeaders.PEHeader;
            // Accepts only native PE32+ AMD64 images, since a non-empty CLR header directory is
            // rejected.
            if (header is null || header.Magic != PEMagic.PE32Plus || image.PEHeaders.CoffHeader.Machine != Machine.Amd64 || header.CorHeaderTableDirectory.Size != 0)
                throw new InvalidDataException("Некоректний допоміжний компонент.");
            var directory = header.ResourceTableDirectory;
            if (directory.RelativeVirtualAddress == 0 && directory.Size == 0) return null;
            var section = image.GetSectionData(directory.RelativeVirtualAddress);
            // Copies the resource directory bytes; entry offsets are relative to this array.
            var tree = new ResourceTree(section.GetContent(0, directory.Size).ToArray());
            // Resource type 16 is the type whose data is then checked for the VS_VERSION_INFO
            // block; if it is absent the file carries no version and null is returned.
            int root = Entry(0, 16, directory: true, ref tree, allowMissing: true);
            if (root < 0) return null;
            // Walks type, then name, then language, taking the first entry at the name and
            // language levels.
            int dataEntry = Entry(Entry(root, null, directory: true, ref tree), null, directory: false, ref tree);
            // The data entry's first field is a relative virtual address, not a directory offset,
            // so it is resolved through GetSectionData.
            int dataOffset = checked((int)U32(dataEntry, ref tree));
            int dataSize = checked((int)U32(dataEntry + 4, ref tree));
            section = image.GetSectionData(dataOffset);
            var resource = section.GetContent(0, dataSize).ToArray();
            byte[] key = Encoding.Unicode.GetBytes("VS_VERSION_INFO\0");
            // The value follows the 6-byte header and the key, aligned to 4 bytes: 16 UTF-16
            // characters are 32 bytes, and 6 + 32 = 38 rounds up to 40.
            int valueOffset = (6 + key.Length + 3) & ~3;
            // Checks the block length against the data, a 52-byte value of type 0, the key, and
            // two fixed header values before trusting the version fields.
            if (resource.Length < valueOffset + 52 ||
                BinaryPrimitives.ReadUInt16LittleEndian(resource.AsSpan(0, 2)) < valueOffset + 52 ||
                BinaryPrimitives.ReadUInt16LittleEndian(resource.AsSpan(0, 2)) > resource.Length ||
                BinaryPrimitives.ReadUInt16LittleEndian(resource.AsSpan(2, 2)) != 52 ||
                BinaryPrimitives.ReadUInt16LittleEndian(resource.AsSpan(4, 2)) != 0 ||
                !resource.AsSpan(6, key.Length).SequenceEqual(key) ||
                BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(valueOffset, 4)) != 0xFEEF04BD ||
                BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(valueOffset + 4, 4)) != 0x00010000)
                throw new InvalidDataException("Некоректна версія допоміжного компонента.");
            // Each 32-bit word holds two 16-bit parts, for example high 0x00010002 and low
            // 0x00030004 give 1.2.3.4.
            uint high = BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(valueOffset + 8, 4));
            uint low = BinaryPrimitives.ReadUInt32LittleEndian(resource.AsSpan(valueOffset + 12, 4));
            return new Version((int)(high >>> 16), (int)(high & 0xffff), (int)(low >>> 16), (int)(low & 0xffff));
        }
        catch (Exception error) when (error is BadImageFormatException or ArgumentException or OverflowException)
        {
            throw new InvalidDataException("Некоректний допоміжний компонент.", error);
        }
    }

    /// <summary>
    /// Wraps the directory bytes so the readers take them by ref.
    /// </summary>
    private struct ResourceTree
    {
        public byte[] Tree;

        public ResourceTree(byte[] tree) => Tree = tree;
    }
}
