using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace AldeVik.Internals
{
    /// <summary>
    /// The CodeView debug record of an assembly: where its PDB was written, and the GUID and age
    /// that match the PDB to the assembly.
    /// </summary>
    internal class AssemblyDebugInfo
    {
        private const uint IMAGE_DEBUG_TYPE_CODEVIEW = 2;
        private const int IMAGE_DEBUG_DIRECTORY_SIZE = 28;
        private const uint RSDS_SIGNATURE = 0x53445352; // "RSDS"

        private AssemblyDebugInfo(string path, Guid guid, uint age)
        {
            this.Path = path;
            this.Guid = guid;
            this.Age = age;
        }

        /// <summary>
        /// Gets the PDB path
        /// </summary>
        public string Path { get; }

        /// <summary>
        /// Gets the PDB GUID
        /// </summary>
        public Guid Guid { get; }

        /// <summary>
        /// Gets the PDB age
        /// </summary>
        public uint Age { get; }

        /// <summary>
        /// Reads the CodeView record from the assembly's file; null when the assembly has no file
        /// on disk or no CodeView entry
        /// </summary>
        public static AssemblyDebugInfo ReadAssemblyDebugInfo(Assembly assembly)
        {
            string location = assembly.IsDynamic ? null : assembly.Location;
            if (string.IsNullOrEmpty(location) || !File.Exists(location))
                return null;

            using (FileStream stream = File.OpenRead(location))
            {
                PeHeaders headers = PeHeaders.FromStream(stream);
                PeHeaders.IMAGE_DATA_DIRECTORY debug = headers.Is32BitOptionalHeader
                    ? headers.OptionalHeader32.Debug
                    : headers.OptionalHeader64.Debug;
                long directoryOffset = RvaToFileOffset(headers, debug.VirtualAddress);
                if (directoryOffset < 0)
                    return null;

                BinaryReader reader = new BinaryReader(stream);
                for (long entry = 0; entry < debug.Size / IMAGE_DEBUG_DIRECTORY_SIZE; entry++)
                {
                    // Skip Characteristics, TimeDateStamp, MajorVersion and MinorVersion
                    stream.Seek(directoryOffset + entry * IMAGE_DEBUG_DIRECTORY_SIZE + 12, SeekOrigin.Begin);
                    uint type = reader.ReadUInt32();
                    uint sizeOfData = reader.ReadUInt32();
                    uint addressOfRawData = reader.ReadUInt32();
                    uint pointerToRawData = reader.ReadUInt32();
                    if (type != IMAGE_DEBUG_TYPE_CODEVIEW)
                        continue;

                    stream.Seek(pointerToRawData, SeekOrigin.Begin);
                    if (reader.ReadUInt32() != RSDS_SIGNATURE)
                        return null;
                    Guid guid = new Guid(reader.ReadBytes(16));
                    uint age = reader.ReadUInt32();
                    MemoryStream path = new MemoryStream();
                    for (int b = stream.ReadByte(); b > 0; b = stream.ReadByte())
                    {
                        path.WriteByte((byte)b);
                    }
                    return new AssemblyDebugInfo(Encoding.UTF8.GetString(path.ToArray()), guid, age);
                }
            }
            return null;
        }

        /// <summary>
        /// Turns a relative virtual address into a file offset through the section headers
        /// </summary>
        private static long RvaToFileOffset(PeHeaders headers, uint rva)
        {
            foreach (PeHeaders.IMAGE_SECTION_HEADER section in headers.ImageSectionHeaders)
            {
                if (rva >= section.VirtualAddress && rva < section.VirtualAddress + section.VirtualSize)
                    return rva - section.VirtualAddress + section.PointerToRawData;
            }
            return -1;
        }
    }
}
