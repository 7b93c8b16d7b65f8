using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AldeVik.Internals
{
    internal class PeHeaders
    {
        private PeHeaders()
        {
        }

        /// <summary>
        /// Create new set of PE headers from assembly
        /// </summary>
        public static PeHeaders FromAssembly(Assembly assembly)
        {
            nint memoryPtr = Marshal.GetHINSTANCE(assembly.ManifestModule);
            return FromUnmanagedPtr(memoryPtr);
        }

        /// <summary>
        /// Create new set of PE headers from unmanaged memory
        /// </summary>
        public static PeHeaders FromUnmanagedPtr(nint memoryPtr)
        {
            PeHeaders headers = new PeHeaders();
            headers.Load(memoryPtr, 0);
            return headers;
        }

        /// <summary>
        /// Create new set of PE headers from a stream over the PE file
        /// </summary>
        public static PeHeaders FromStream(Stream stream)
        {
            PeHeaders headers = new PeHeaders();
            headers.Load(stream);
            return headers;
        }

        /// <summary>
        /// Loads headers from stream
        /// </summary>
        private void Load(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            dosHeader = FromBinaryReader<IMAGE_DOS_HEADER>(reader);
            stream.Seek(dosHeader.e_lfanew, SeekOrigin.Begin);

            UInt32 peHeader = reader.ReadUInt32();
            fileHeader = FromBinaryReader<IMAGE_FILE_HEADER>(reader);
            ushort magic = reader.ReadUInt16();
            _is32bit = magic != IMAGE_NT_OPTIONAL_HDR64_MAGIC;
            byte[] lookahead = new byte[] { (byte)magic, (byte)(magic >> 8) };
            if (_is32bit)
            {
                optionalHeader32 = FromBinaryReader<IMAGE_OPTIONAL_HEADER32>(reader, lookahead);
            }
            else
            {
                optionalHeader64 = FromBinaryReader<IMAGE_OPTIONAL_HEADER64>(reader, lookahead);
            }

            imageSectionHeaders = new IMAGE_SECTION_HEADER[fileHeader.NumberOfSections];
            for (int imageSectionCounter = 0; imageSectionCounter < imageSectionHeaders.Length; imageSectionCounter++)
            {
                imageSectionHeaders[imageSectionCounter] = FromBinaryReader<IMAGE_SECTION_HEADER>(reader);
            }
        }

        /// <summary>
        /// Loads headers from unmanaged memory pointer
        /// </summary>
        private void Load(nint memPtr, Int64 index)
        {
            Int64 startIndex = index;
            dosHeader = FromMemoryPtr<IMAGE_DOS_HEADER>(memPtr, ref index);

            // dosHeader.e_lfanew points at the 4-byte PE signature before the file/optional headers,
            // so we add 4 to skip the signature
            index = startIndex + dosHeader.e_lfanew + 4;

            fileHeader = FromMemoryPtr<IMAGE_FILE_HEADER>(memPtr, ref index);
            Int16 magic = Marshal.ReadInt16(new IntPtr(memPtr + index));
            _is32bit = magic != IMAGE_NT_OPTIONAL_HDR64_MAGIC;
            if (_is32bit)
            {
                optionalHeader32 = FromMemoryPtr<IMAGE_OPTIONAL_HEADER32>(memPtr, ref index);
            }
            else
            {
                optionalHeader64 = FromMemoryPtr<IMAGE_OPTIONAL_HEADER64>(memPtr, ref index);
            }

            imageSectionHeaders = new IMAGE_SECTION_HEADER[fileHeader.NumberOfSections];
            for (int imageSectionCounter = 0; imageSectionCounter < imageSectionHeaders.Length; imageSectionCounter++)
            {
                imageSectionHeaders[imageSectionCounter] = FromMemoryPtr<IMAGE_SECTION_HEADER>(memPtr, ref index);
            }
        }

        /// <summary>
        /// Create PE headers structure from binary stream
        /// </summary>
        private static T FromBinaryReader<T>(BinaryReader reader, byte[] lookahead = null)
        {
            int numBytes = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[numBytes];
            int offset = 0;

            if (lookahead != null)
            {
                Array.Copy(lookahead, buffer, lookahead.Length);
                offset = lookahead.Length;
            }

            reader.Read(buffer, offset, buffer.Length - offset);
            GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            T thisHeader = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();

            return thisHeader;
        }

        /// <summary>
        /// Create PE headers structure from unmanaged memory
        /// </summary>
        private static T FromMemoryPtr<T>(nint memPtr, ref Int64 index)
        {
            T thisHeader = (T)Marshal.PtrToStructure(new IntPtr(memPtr + index), typeof(T));
            index += Marshal.SizeOf(typeof(T));
            return thisHeader;
        }

        private const ushort IMAGE_NT_OPTIONAL_HDR32_MAGIC = 0x10b;
        private const ushort IMAGE_NT_OPTIONAL_HDR64_MAGIC = 0x20b;

        private bool _is32bit;
        private IMAGE_DOS_HEADER dosHeader;
        private IMAGE_FILE_HEADER fileHeader;
        private IMAGE_OPTIONAL_HEADER32 optionalHeader32;
        private IMAGE_OPTIONAL_HEADER64 optionalHeader64;
        private IMAGE_SECTION_HEADER[] imageSectionHeaders;

        /// <summary>
        /// Is this a 32-bit assembly?
        /// </summary>
        public bool Is32BitOptionalHeader
        {
            get
            {
                return this._is32bit;
            }
        }

        /// <summary>
        /// Gets file header structure
        /// </summary>
        public IMAGE_FILE_HEADER FileHeader
        {
            get
            {
                return this.fileHeader;
            }
        }

        /// <summary>
        /// Gets optional header structure (32-bit variant)
        /// </summary>
        public IMAGE_OPTIONAL_HEADER32 OptionalHeader32
        {
            get
            {
                return this.optionalHeader32;
            }
        }

        /// <summary>
        /// Gets optional header structure (64-bit variant)
        /// </summary>
        public IMAGE_OPTIONAL_HEADER64 OptionalHeader64
        {
            get
            {
                return this.optionalHeader64;
            }
        }

        /// <summary>
        /// Gets section headers
        /// </summary>
        public IMAGE_SECTION_HEADER[] ImageSectionHeaders
        {
            get
            {
                return this.imageSectionHeaders;
            }
        }

        [Flags]
        public enum DataSectionFlags : uint
        {
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            TypeReg = 0x00000000,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            TypeDsect = 0x00000001,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            TypeNoLoad = 0x00000002,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            TypeGroup = 0x00000004,
            /// <summary>
            /// Section should not be padded to the next boundary. This flag is obsolete and is replaced by <see cref="Align1Bytes"/>. This is valid only for object files.
            /// </summary>
            TypeNoPadded = 0x00000008,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            TypeCopy = 0x00000010,
            /// <summary>
            /// Section contains executable code.
            /// </summary>
            ContentCode = 0x00000020,
            /// <summary>
            /// Section contains initialized data.
            /// </summary>
            ContentInitializedData = 0x00000040,
            /// <summary>
            /// Section contains uninitialized data.
            /// </summary>
            ContentUninitializedData = 0x00000080,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            LinkOther = 0x00000100,
            /// <summary>
            /// Section contains comments or other information. The .drectve section has this type. This is valid for object files only.
            /// </summary>
            LinkInfo = 0x00000200,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            TypeOver = 0x00000400,
            /// <summary>
            /// Section will not become part of the image. This is valid only for object files.
            /// </summary>
            LinkRemove = 0x00000800,
            /// <summary>
            /// Section contains COMDAT data. This is valid only for object files.
            /// </summary>
            LinkComDat = 0x00001000,
            /// <summary>
            /// Reset speculative exceptions handling bits in the TLB entries for this section.
            /// </summary>
            NoDeferSpecExceptions = 0x00004000,
            /// <summary>
            /// Section content can be accessed relative to the GP register.
            /// </summary>
            RelativeGP = 0x00008000,
            MemPurgeable = 0x00020000,

            /// <summary>
            /// Reserved for future use.
            /// </summary>
            Memory16Bit = 0x00020000,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            MemoryLocked = 0x00040000,
            /// <summary>
            /// Reserved for future use.
            /// </summary>
            MemoryPreload = 0x00080000,
            /// <summary>
            /// Align data on a 1-byte boundary. Valid only for object files.
            /// </summary>
            Align1Bytes = 0x00100000,
            /// <summary>
            /// Align data on a 2-byte boundary. Valid only for object files.
            /// </summary>
            Align2Bytes = 0x00200000,
            /// <summary>
            /// Align data on a 4-byte boundary. Valid only for object files.
            /// </summary>
            Align4Bytes = 0x00300000,
            /// <summary>
            /// Align data on a 8-byte boundary. Valid only for object files.
            /// </summary>
            Align8Bytes = 0x00400000,
            /// <summary>
            /// Align data on a 16-byte boundary. Valid only for object files.
            /// </summary>
            Align16Bytes = 0x00500000,
            /// <summary>
            /// Align data on a 32-byte boundary. Valid only for object files.
            /// </summary>
            Align32Bytes = 0x00600000,
            /// <summary>
            /// Align data on a 64-byte boundary. Valid only for object files.
            /// </summary>
            Align64Bytes = 0x00700000,
            /// <summary>
            /// Align data on a 128-byte boundary. Valid only for object files.
            /// </summary>
            Align128Bytes = 0x00800000,
            /// <summary>
            /// Align data on a 256-byte boundary. Valid only for object files.
            /// </summary>
            Align256Bytes = 0x00900000,
            /// <summary>
            /// Align data on a 512-byte boundary. Valid only for object files.
            /// </summary>
            Align512Bytes = 0x00A00000,
            /// <summary>
            /// Align data on a 1024-byte boundary. Valid only for object files.
            /// </summary>
            Align1024Bytes = 0x00B00000,
            /// <summary>
            /// Align data on a 2048-byte boundary. Valid only for object files.
            /// </summary>
            Align2048Bytes = 0x00C00000,
            /// <summary>
            /// Align data on a 4096-byte boundary. Valid only for object files.
            /// </summary>
            Align4096Bytes = 0x00D00000,
            /// <summary>
            /// Align data on a 8192-byte boundary. Valid only for object files.
            /// </summary>
            Align8192Bytes = 0x00E00000,
            /// <summary>
            /// Section contains extended relocations.
            /// </summary>
            LinkExtendedRelocationOverflow = 0x01000000,
            /// <summary>
            /// Section can be discarded as needed.
            /// </summary>
            MemoryDiscardable = 0x02000000,
            /// <summary>
            /// Section cannot be cached.
            /// </summary>
            MemoryNotCached = 0x04000000,
            /// <summary>
            /// Section is not pageable.
            /// </summary>
            MemoryNotPaged = 0x08000000,
            /// <summary>
            /// Section can be shared in memory.
            /// </summary>
            MemoryShared = 0x10000000,
            /// <summary>
            /// Section can be executed as code.
            /// </summary>
            MemoryExecute = 0x20000000,
            /// <summary>
            /// Section can be read.
            /// </summary>
            MemoryRead = 0x40000000,
            /// <summary>
            /// Section can be written to.
            /// </summary>
            MemoryWrite = 0x80000000
        }

        [StructLayout(LayoutKind.Explicit)]
        public struct IMAGE_SECTION_HEADER
        {
            [FieldOffset(0)]
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] Name;
            [FieldOffset(8)]
            public uint VirtualSize;
            [FieldOffset(12)]
            public uint VirtualAddress;
            [FieldOffset(16)]
            public uint SizeOfRawData;
            [FieldOffset(20)]
            public uint PointerToRawData;
            [FieldOffset(24)]
            public uint PointerToRelocations;
            [FieldOffset(28)]
            public uint PointerToLinenumbers;
            [FieldOffset(32)]
            public ushort NumberOfRelocations;
            [FieldOffset(34)]
            public ushort NumberOfLinenumbers;
            [FieldOffset(36)]
            public DataSectionFlags Characteristics;

            public string Section
            {
                get { return new string(Name); }
            }
        };

        public struct IMAGE_DATA_DIRECTORY
        {
            public UInt32 VirtualAddress;
            public UInt32 Size;
        }

        public struct IMAGE_DOS_HEADER
        { // DOS .EXE header
            public UInt16 e_magic;      // Magic number
            public UInt16 e_cblp;       // Bytes on last page of file
            public UInt16 e_cp;         // Pages in file
            public UInt16 e_crlc;       // Relocations
            public UInt16 e_cparhdr;    // Size of header in paragraphs
            public UInt16 e_minalloc;   // Minimum extra paragraphs needed
            public UInt16 e_maxalloc;   // Maximum extra paragraphs needed
            public UInt16 e_ss;         // Initial (relative) SS value
            public UInt16 e_sp;         // Initial SP value
            public UInt16 e_csum;       // Checksum
            public UInt16 e_ip;         // Initial IP value
            public UInt16 e_cs;         // Initial (relative) CS value
            public UInt16 e_lfarlc;     // File address of relocation table
            public UInt16 e_ovno;       // Overlay number
            public UInt16 e_res_0;      // Reserved words
            public UInt16 e_res_1;      // Reserved words
            public UInt16 e_res_2;      // Reserved words
            public UInt16 e_res_3;      // Reserved words
            public UInt16 e_oemid;      // OEM identifier (for e_oeminfo)
            public UInt16 e_oeminfo;    // OEM information; e_oemid specific
            public UInt16 e_res2_0;     // Reserved words
            public UInt16 e_res2_1;     // Reserved words
            public UInt16 e_res2_2;     // Reserved words
            public UInt16 e_res2_3;     // Reserved words
            public UInt16 e_res2_4;     // Reserved words
            public UInt16 e_res2_5;     // Reserved words
            public UInt16 e_res2_6;     // Reserved words
            public UInt16 e_res2_7;     // Reserved words
            public UInt16 e_res2_8;     // Reserved words
            public UInt16 e_res2_9;     // Reserved words
            public UInt32 e_lfanew;     // File address of new exe header
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_FILE_HEADER
        {
            public UInt16 Machine;
            public UInt16 NumberOfSections;
            public UInt32 TimeDateStamp;
            public UInt32 PointerToSymbolTable;
            public UInt32 NumberOfSymbols;
            public UInt16 SizeOfOptionalHeader;
            public UInt16 Characteristics;
        }
        #region Optional Header

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER32
        {
            //
            // Standard fields.
            //

            public UInt16 Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public UInt32 SizeOfCode;
            public UInt32 SizeOfInitializedData;
            public UInt32 SizeOfUninitializedData;
            public UInt32 AddressOfEntryPoint;
            public UInt32 BaseOfCode;
            public UInt32 BaseOfData;

            //
            // NT additional fields.
            //

            public UInt32 ImageBase;
            public UInt32 SectionAlignment;
            public UInt32 FileAlignment;
            public UInt16 MajorOperatingSystemVersion;
            public UInt16 MinorOperatingSystemVersion;
            public UInt16 MajorImageVersion;
            public UInt16 MinorImageVersion;
            public UInt16 MajorSubsystemVersion;
            public UInt16 MinorSubsystemVersion;
            public UInt32 Win32VersionValue;
            public UInt32 SizeOfImage;
            public UInt32 SizeOfHeaders;
            public UInt32 CheckSum;
            public UInt16 Subsystem;
            public UInt16 DllCharacteristics;
            public UInt32 SizeOfStackReserve;
            public UInt32 SizeOfStackCommit;
            public UInt32 SizeOfHeapReserve;
            public UInt32 SizeOfHeapCommit;
            public UInt32 LoaderFlags;
            public UInt32 NumberOfRvaAndSizes;

            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct IMAGE_OPTIONAL_HEADER64
        {
            public UInt16 Magic;
            public byte MajorLinkerVersion;
            public byte MinorLinkerVersion;
            public UInt32 SizeOfCode;
            public UInt32 SizeOfInitializedData;
            public UInt32 SizeOfUninitializedData;
            public UInt32 AddressOfEntryPoint;
            public UInt32 BaseOfCode;
            public UInt64 ImageBase;
            public UInt32 SectionAlignment;
            public UInt32 FileAlignment;
            public UInt16 MajorOperatingSystemVersion;
            public UInt16 MinorOperatingSystemVersion;
            public UInt16 MajorImageVersion;
            public UInt16 MinorImageVersion;
            public UInt16 MajorSubsystemVersion;
            public UInt16 MinorSubsystemVersion;
            public UInt32 Win32VersionValue;
            public UInt32 SizeOfImage;
            public UInt32 SizeOfHeaders;
            public UInt32 CheckSum;
            public UInt16 Subsystem;
            public UInt16 DllCharacteristics;
            public UInt64 SizeOfStackReserve;
            public UInt64 SizeOfStackCommit;
            public UInt64 SizeOfHeapReserve;
            public UInt64 SizeOfHeapCommit;
            public UInt32 LoaderFlags;
            public UInt32 NumberOfRvaAndSizes;

            public IMAGE_DATA_DIRECTORY ExportTable;
            public IMAGE_DATA_DIRECTORY ImportTable;
            public IMAGE_DATA_DIRECTORY ResourceTable;
            public IMAGE_DATA_DIRECTORY ExceptionTable;
            public IMAGE_DATA_DIRECTORY CertificateTable;
            public IMAGE_DATA_DIRECTORY BaseRelocationTable;
            public IMAGE_DATA_DIRECTORY Debug;
            public IMAGE_DATA_DIRECTORY Architecture;
            public IMAGE_DATA_DIRECTORY GlobalPtr;
            public IMAGE_DATA_DIRECTORY TLSTable;
            public IMAGE_DATA_DIRECTORY LoadConfigTable;
            public IMAGE_DATA_DIRECTORY BoundImport;
            public IMAGE_DATA_DIRECTORY IAT;
            public IMAGE_DATA_DIRECTORY DelayImportDescriptor;
            public IMAGE_DATA_DIRECTORY CLRRuntimeHeader;
            public IMAGE_DATA_DIRECTORY Reserved;
        }

        /// <summary>
        /// Gets PE header timestamp
        /// </summary>
        public DateTime TimeStamp
        {
            get
            {
                DateTime retval = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                retval = retval.AddSeconds(fileHeader.TimeDateStamp);
                retval = TimeZoneInfo.ConvertTimeToUtc(retval);
                return retval;
            }
        }

        #endregion Optional Header
    }
}
