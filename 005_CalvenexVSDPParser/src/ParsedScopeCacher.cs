/*
 * Keeps one binary cache file per loaded solution that holds the serialized Module of every file
 * in the include paths, memory-maps it, and returns modules by path without parsing them again.
 * The static fields initialize in declaration order: the path, then the map, then the header read.
 * The header read builds the whole cache when no usable file exists, and it serializes again any
 * file whose MD5 no longer matches the recorded one. GetFile and the enumerators look paths up in
 * FileHeader and read byte ranges located relative to OffsetEnding. All of this runs under
 * SyncLock, and IsCaching makes readers return nothing while a cache is being written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using PackageUtils;
using Calvenex.VSDP;
using VSDP.Common;

namespace Calvenex.VSDP.Parser {

    /// <summary>
    /// This is a per-solution cache of parsed files.
    /// 
    /// File Format:
    /// 
    /// =================
    /// 4 byte uint32 -- File Count
    /// =================
    /// 4 byte uint32 -- Start of first file data, relative to the end of the header.
    /// 4 byte uint32 -- Length of first file data.
    /// string -- File path. Preceeded with 7-bit encoded integer.
    /// 16 byte binary -- MD5 Hash for first source file.
    /// =================
    /// |
    /// = variable number of file headers.
    /// |
    /// =================
    /// 4 byte uint32 -- Start of last file data, relative to the end of the header.
    /// 4 byte uint32 -- Length of last file data.
    /// string -- File path. Preceeded with 7-bit encoded integer.
    /// 16 byte binary -- MD5 Hash for last source file.
    /// =================
    /// | variable sized binary data of all serialized files.
    /// =================
    /// </summary>
    internal static class ParsedScopeCacher {
        /// <summary>
        /// Struct used to contain the header information for an individual cached file.
        /// </summary>
        private struct CachedFileInfo {
            /// <summary>
            /// This is the start of this file's serialized bytes, counted from the end of the
            /// header, so its absolute position in the map is Offset + OffsetEnding.
            /// </summary>
            public UInt32 Offset;
            /// <summary>
            /// This is the byte length of the serialized Module; together with Offset it selects
            /// the range that ReadFileData copies.
            /// </summary>
            public UInt32 SizeInBytes;
            public byte[] Hash;
            /// <summary>
            /// Stored as a lower-cased, trimmed full path, which is the same form used for the
            /// FileHeader key and for GetFile lookups.
            /// </summary>
            public string FilePath;
        }

        /// <summary>
        /// Struct used to contain the header information for an individual cached file and its data.
        /// </summary>
        private struct PrecachedFile {
            /// <summary>
            /// These are the serialized bytes copied out of the old map, and they are written back
            /// unchanged when the cache is rebuilt.
            /// </summary>
            public byte[] Data;
            public CachedFileInfo FileInfo;
        }

        /// <summary>
        /// The path to the cache file, will be null if there is no solution loaded.
        /// </summary>
        private static string FilePath = GetFilePath();

        /// <summary>
        /// The sync object to prevent thread collisions.
        /// </summary>
        private static object SyncLock = new object();

        /// <summary>
        /// Flag set to true when generating a new cache.
        /// </summary>
        private static bool IsCaching = false;

        /// <summary>
        /// BinaryFormatter used to serialize and deserialize data.
        /// </summary>
        private static BinaryFormatter Serializer = new BinaryFormatter() { Binder = new CacheBinder() };

        /// <summary>
        /// Binds only the types the cache is written with: the parser's and PackageUtils' own types
        /// and lists of them. Any other type in a cache file fails the deserialize, which then
        /// regenerates the cache, so the file can make the formatter create no other object.
        /// </summary>
        private class CacheBinder : System.Runtime.Serialization.SerializationBinder {
            /// <summary>
            /// Type.GetType loads by assembly-qualified name, which can raise
            /// AppDomain.AssemblyResolve; CurrentDomain_AssemblyResolve answers that event for the
            /// two allowed assemblies.
            /// </summary>
            public override Type BindToType(string AssemblyName, string TypeName) {
                Type Type = Type.GetType(TypeName + ", " + AssemblyName);
                if ( Type == null || !IsCachedType(Type) )
                    throw new System.Runtime.Serialization.SerializationException("The parser cache holds a type it is not written with: '" + TypeName + "'.");
                return Type;
            }

            private static bool IsCachedType(Type Type) {
                // Lists are unwrapped recursively, so List<List<T>> is accepted exactly when T is
                // accepted; any other generic type is judged by the assembly of its definition.
                if ( Type.IsGenericType && Type.GetGenericTypeDefinition() == typeof(List<>) )
                    return IsCachedType(Type.GetGenericArguments()[0]);
                return Type.Assembly == typeof(ParsedScopeCacher).Assembly || Type.Assembly == typeof(PackageUtils.Error).Assembly;
            }
        }

        /// <summary>
        /// Flag set to true while recovering from a failed deserialize.
        /// </summary>
        private static bool DidDeserializeFail = false;

        /// <summary>
        /// Offset in bytes of the start of cached file data after the end of the header.
        /// </summary>
        private static UInt32 OffsetEnding = 0;

        /// <summary>
        /// Flag which determines if we should cache files.
        /// </summary>
        private static VSDPOptions.OptionWrapper<bool> AllowCache = VSDPOptions.CreateWrapper("EnableCache", true);

        /// <summary>
        /// The memory mapped view of the file.
        /// </summary>
        private static MemoryMappedFile MemoryMap = CreateMemoryMap();

        /// <summary>
        /// The cached file header parsed from MemoryMap.
        /// </summary>
        private static Dictionary<string, CachedFileInfo> FileHeader = ReadFileHeader();

        /// <summary>
        /// Returns null when the DTE service or an open solution is missing, which turns the cache
        /// off: CreateMemoryMap then returns null and ReadFileHeader returns an empty header.
        /// Otherwise the cache file sits in the solution's directory.
        /// </summary>
        private static string GetFilePath() {
            EnvDTE.DTE DTE = (EnvDTE.DTE)Microsoft.VisualStudio.Shell.ServiceProvider.GlobalProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SDTE));
            if ( DTE == null )
                return null;
            string SolutionFullName = DTE.Solution.FullName;
            if ( string.IsNullOrEmpty(SolutionFullName) )
                return null;
            string SolutionFilePath = Path.GetFullPath(Path.GetDirectoryName(SolutionFullName));
            string CacheFilePath = Path.GetFullPath(SolutionFilePath + "\\VSDPParserCache.dat");
            return CacheFilePath;
        }

        /// <summary>
        /// This runs as a static field initializer after FilePath and SyncLock, which are declared
        /// earlier and so are already set. A missing or empty file gives a null map, which
        /// ReadFileHeader treats as no cache and regenerates.
        /// </summary>
        private static MemoryMappedFile CreateMemoryMap() {
            if ( FilePath == null )
                return null;
            lock ( SyncLock ) {
                if ( File.Exists(FilePath) && new FileInfo(FilePath).Length > 0 )
                    return MemoryMappedFile.CreateFromFile(FilePath, FileMode.Open);
                return null;
            }
        }

        /// <summary>
        /// Field initializers, including the header read and any cache generation it triggers, run
        /// before this body, so the resolve handler is hooked only after them.
        /// </summary>
        static ParsedScopeCacher() {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        /// <summary>
        /// Compares the requested name with both the full display name and the simple name of the
        /// parser and PackageUtils assemblies and returns the matching loaded assembly; null leaves
        /// resolution to other handlers.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            Assembly Parser = Assembly.GetAssembly(typeof(ParsedScopeCacher));
            Assembly PackageUtils = Assembly.GetAssembly(typeof(PackageUtils.Error));
            if ( args.Name == Parser.FullName || args.Name == Parser.GetName().Name )
                return Parser;
            else if ( args.Name == PackageUtils.FullName || args.Name == PackageUtils.GetName().Name )
                return PackageUtils;
            return null;
        }

        /// <summary>
        /// Regenerate the parser cache file and memory map.
        /// Reads all VSDP files in all include paths and serializes them to the binary
        /// file. Then memory maps the file.
        /// </summary>
        /// <param name="AlreadyCachedFiles">If parameter is null it will build the entire cache file. Otherwise it will simply add on our parsed files list.</param>
        private static void GenerateCachedFileList(Dictionary<string, PrecachedFile> AlreadyCachedFiles = null) {
            // While this is true, GetFile, GetAllScopes and GetScopePaths return null or nothing;
            // the outer finally resets it even when generation returns early or throws.
            IsCaching = true;
            try {
                lock ( SyncLock ) {
                    // When caching is disabled the method returns before the map or the file is
                    // touched.
                    if ( !AllowCache.Value )
                        return;
                    Stopwatch Timer = Stopwatch.StartNew();
                    OutputWindow.Parser.WriteLine("Generating cached file list.");
                    using ( MemoryStream Temp = new MemoryStream() ) {
                        // A reusable 1 MiB buffer that grows to fit a larger serialized module;
                        // after the loop it is replaced by the whole data block.
                        byte[] Data = new byte[1024 * 1024];
                        List<CachedFileInfo> CachedFiles = new List<CachedFileInfo>(1024);
                        // Running total of bytes written so far, and each file's Offset is the
                        // value before its size is added: files of 100 and 250 bytes get offsets 0
                        // and 100 and leave the total at 350.
                        UInt32 CurrentOffset = 0;
                        // The old map is released before the file is recreated with
                        // FileMode.Create below, so any bytes still needed, as in RecacheFiles,
                        // must already have been copied out.
                        if ( MemoryMap != null )
                            MemoryMap.Dispose();
                        try {
                            using ( BinaryWriter Writer = new BinaryWriter(new MemoryStream(Data.Length)) ) {
                                foreach ( string Path in FileScopeManager.GetFilesInIncludePaths() ) {
                                    string FullPath = System.IO.Path.GetFullPath(Path).ToLower().Trim();
                                    // A file passed in by RecacheFiles keeps its earlier
                                    // serialized bytes and is not parsed again; files missing from
                                    // the dictionary, stale ones included, go through the parse
                                    // path.
                                    if ( AlreadyCachedFiles != null && AlreadyCachedFiles.TryGetValue(FullPath, out PrecachedFile File) ) {
                                        byte[] FileData = File.Data;
                                        // The data moves to where it is written now, as files before it may have changed size.
                                        File.FileInfo.Offset = CurrentOffset;
                                        CurrentOffset += (uint)FileData.Length;
                                        CachedFiles.Add(File.FileInfo);
                                        Writer.Write(FileData);
                                    } else {
                                        // Parses the file at identifier depth and serializes the
                                        // result into the shared Temp stream.
                                        Module Scope = FileScopeManager.GetScope(FullPath, ParseStyle.Identifiers);
                                        // uint.MaxValue is the failure marker that is checked
                                        // after the try.
                                        uint FileDataSize = uint.MaxValue;
                                        try {
                                            Serializer.Serialize(Temp, Scope);
                                            if ( Data.Length < Temp.Length )
                                                Data = new byte[Temp.Length];
                                            // Position, not Length, gives this module's size,
                                            // because Temp is reused and its Length can still
                                            // cover a larger module written earlier.
                                            FileDataSize = (UInt32)Temp.Position;
                                        } catch ( Exception ) {
                                            // FileDataSize stays unset, so the file is skipped below.
                                        } finally {
                                            Temp.Position = 0; // Reset Position
                                        }
                                        // A file that fails to serialize gets no header entry and
                                        // no data range, so GetFile returns null for it later.
                                        if ( FileDataSize == uint.MaxValue ) {
                                            OutputWindow.Errors.WriteLine("Failed to serialize file at '" + FullPath + "'.");
                                            continue;
                                        }
                                        // Copies only this module's bytes from the start of Temp
                                        // into Data, which the length check above has made large
                                        // enough.
                                        Temp.Read(Data, 0, (int)FileDataSize);
                                        Temp.Position = 0;
                                        CachedFileInfo NewFileInfo = new CachedFileInfo() {
                                            FilePath = FullPath,
                                            Offset = CurrentOffset,
                                            SizeInBytes = FileDataSize
                                        };
                                        CurrentOffset += FileDataSize;
                                        CachedFiles.Add(NewFileInfo);
                                        Writer.Write(Data, 0, (int)FileDataSize);
                                    }
                                }
                                // Pulls the concatenated data block out of the in-memory writer so
                                // it can follow the header, whose entry count is only known now.
                                Data = new byte[Writer.BaseStream.Length];
                                Writer.BaseStream.Position = 0;
                                Writer.BaseStream.Read(Data, 0, Data.Length);
                            }
                            // FileMode.Create truncates any existing cache, and the layout follows
                            // the class summary; BinaryWriter prefixes each path with its 7-bit
                            // encoded length.
                            using ( BinaryWriter File = new BinaryWriter(new FileStream(FilePath, FileMode.Create)) ) {
                                File.Write((uint)CachedFiles.Count);
                                foreach ( CachedFileInfo CachedFile in CachedFiles ) {
                                    File.Write(CachedFile.Offset);
                                    File.Write(CachedFile.SizeInBytes);
                                    File.Write(CachedFile.FilePath);
                                    // The hash is taken from the source file as it is now, so a
                                    // later edit to that file makes ReadFileHeader mark the entry
                                    // stale.
                                    byte[] Hash = CalculateHash(CachedFile.FilePath);
                                    if ( Hash.Length != 16 )
                                        throw new ArgumentException("Expected MD5 hash to be 16 bytes.");
                                    File.Write(Hash);
                                }
                                File.Write(Data);
                            }
                        } catch ( Exception Ex ) {
                            // On any failure the partial cache file is deleted and the exception
                            // is rethrown to the caller.
                            OutputWindow.Errors.WriteLine("Failed to generate cache for parsed files. Details: " + Ex);
                            if ( File.Exists(FilePath) )
                                File.Delete(FilePath);
                            throw;
                        }
                    }
                    Timer.Stop();
                    OutputWindow.Parser.WriteLine("Generating cached file list complete. Took " + Timer.Elapsed.TotalMilliseconds + " milliseconds.");
                    // Maps the new file; ReadFileHeader must still run to set OffsetEnding and
                    // FileHeader before ReadFileData can read from this map.
                    MemoryMap = MemoryMappedFile.CreateFromFile(FilePath, FileMode.Open);
                }
            } finally {
                IsCaching = false;
            }
        }

        /// <summary>
        /// Calculates the MD5 hash of the given file.
        /// </summary>
        private static byte[] CalculateHash(string FilePath) {
            // Returns the 16-byte MD5 of the file's current contents, which ReadFileHeader
            // compares with the recorded hash.
            MD5 MD5 = MD5.Create();
            using ( FileStream File = new FileStream(FilePath, FileMode.Open, FileAccess.Read) )
                return MD5.ComputeHash(File);
        }

        /// <summary>
        /// Read the file data assuming canche saftey was checked before.
        /// </summary>
        private static byte[] ReadFileData(uint Offset, uint Length) {
            // Offset is relative to the end of the header, so the OffsetEnding from the last
            // ReadFileHeader is added to it. The lock is re-entrant, so callers that already hold
            // SyncLock, such as GetFile, can call this.
            lock ( SyncLock ) {
                using ( MemoryMappedViewStream View = MemoryMap.CreateViewStream(Offset + OffsetEnding, Length) ) {
                    byte[] Data = new byte[View.Length];
                    View.Read(Data, 0, Data.Length);
                    return Data;
                }
            }
        }

        /// <summary>
        /// Copies every up-to-date entry's bytes out of the current map before
        /// GenerateCachedFileList disposes it, keyed by the same normalized path that generation
        /// compares against. Stale entries are left out, so they are parsed again. The header is
        /// then read again from the new file.
        /// </summary>
        private static void RecacheFiles(List<CachedFileInfo> UpToDateFiles, List<CachedFileInfo> FilesToRecache, UInt32 HeaderEnd) {
            Dictionary<string, PrecachedFile> PrecachedFiles = new Dictionary<string, PrecachedFile>();
            for ( int i = 0; i < UpToDateFiles.Count; i++ ) {
                CachedFileInfo FileInfo = UpToDateFiles[i];
                byte[] Data = ReadFileData(FileInfo.Offset, FileInfo.SizeInBytes);
                string Path = System.IO.Path.GetFullPath(FileInfo.FilePath).ToLower().Trim();
                PrecachedFiles.Add(Path, new PrecachedFile() { Data = Data, FileInfo = FileInfo });
            }
            GenerateCachedFileList(PrecachedFiles);
            FileHeader = ReadFileHeader();
        }

        /// <summary>
        /// Validate the file header, and return the dictionary of cached
        /// file infos.
        /// </summary>
        private static Dictionary<string, CachedFileInfo> ReadFileHeader() {
            // This also runs as FileHeader's static initializer, after MemoryMap is set. Disabled
            // caching or no open solution yields an empty header, so every GetFile call returns
            // null.
            if ( !AllowCache.Value || FilePath == null )
                return new Dictionary<string, CachedFileInfo>();
            // No map or an empty file means there is no usable cache, so a full cache is built and
            // mapped first.
            if ( MemoryMap == null || !File.Exists(FilePath) || new FileInfo(FilePath).Length == 0 ) {
                GenerateCachedFileList(null);
            }
            Stopwatch Timer = Stopwatch.StartNew();
            List<CachedFileInfo> UpToDateFiles = new List<CachedFileInfo>(1024);
            List<CachedFileInfo> FilesToRecache = new List<CachedFileInfo>();
            OffsetEnding = 0;
            // Walks the header through a view stream over the whole map, sorting each entry into
            // up-to-date or stale.
            using ( BinaryReader Header = new BinaryReader(MemoryMap.CreateViewStream()) ) {
                UInt32 Count = Header.ReadUInt32();
                for ( UInt32 i = 0; i < Count; i++ ) {
                    UInt32 Offset = Header.ReadUInt32();
                    UInt32 SizeInBytes = Header.ReadUInt32();
                    string FilePath = Header.ReadString();
                    FilePath = System.IO.Path.GetFullPath(FilePath).ToLower().Trim();
                    // Reads exactly the 16 hash bytes that GenerateCachedFileList wrote after the
                    // path.
                    byte[] RecordedHash = Header.ReadBytes(16);
                    // Entries whose source file no longer exists are left out of both lists, so
                    // they are neither served nor rebuilt.
                    if ( File.Exists(FilePath) ) {
                        byte[] ActualHash = CalculateHash(FilePath);
                        CachedFileInfo Info = new CachedFileInfo() {
                            Offset = Offset,
                            SizeInBytes = SizeInBytes,
                            FilePath = FilePath,
                            Hash = RecordedHash
                        };
                        // Compares byte by byte, and any difference marks the entry as stale.
                        bool Match = true;
                        for ( int j = 0; j < ActualHash.Length; j++ ) {
                            if ( ActualHash[j] != RecordedHash[j] ) {
                                Match = false;
                                break;
                            }
                        }
                        if ( Match ) {
                            UpToDateFiles.Add(Info);
                        } else {
                            FilesToRecache.Add(Info);
                            OutputWindow.Parser.WriteLine("Out-dated cached file '" + Info.FilePath + "'.");
                        }
                    }
                }
                // This is the header length in bytes: one entry with a 10-byte path gives 4 + 4 +
                // 4 + 1 + 10 + 16 = 39, so that file's Offset 0 and size 500 cover map bytes 39
                // through 538.
                OffsetEnding = (uint)Header.BaseStream.Position;
            }
            Timer.Stop();
            OutputWindow.Parser.WriteLine("Reading cached file header took " + Timer.Elapsed.TotalMilliseconds + " milliseconds.");
            if ( OffsetEnding == 0 )
                throw new InvalidDataException("Expected OffsetEnding to be set.");
            // Stale entries trigger a rebuild that reuses the fresh bytes, and the header is then
            // read again. The new hashes were taken from the files as they were written, so
            // unchanged files match on that pass.
            if ( FilesToRecache.Count > 0 ) {
                RecacheFiles(UpToDateFiles, FilesToRecache, OffsetEnding);
                return ReadFileHeader();
            } else {
                // Keys use the same lower-case, trimmed full-path form as GetFile, so lookups
                // ignore case and surrounding spaces.
                return UpToDateFiles.ToDictionary(c => (Path.GetFullPath(c.FilePath).ToLower().Trim()));
            }
        }

        /// <summary>
        /// The lock is held from the first MoveNext until the enumeration ends or is disposed, so
        /// the whole iteration sees one FileHeader. Each module is deserialized lazily through
        /// GetFile, which can yield null.
        /// </summary>
        public static IEnumerable<Module> GetAllScopes() {
            lock(SyncLock ) {
                if ( IsCaching )
                    yield break;
                foreach ( CachedFileInfo FileInfo in FileHeader.Values ) {
                    Module Scope = GetFile(FileInfo.FilePath);
                    yield return Scope;
                }
            }
        }

        /// <summary>
        /// Paths are returned in their normalized lower-case form; like GetAllScopes, this yields
        /// nothing while a cache is being generated.
        /// </summary>
        public static IEnumerable<string> GetScopePaths() {
            lock ( SyncLock ) {
                if ( IsCaching )
                    yield break;
                foreach ( CachedFileInfo FileInfo in FileHeader.Values ) {
                    string Path = FileInfo.FilePath;
                    yield return Path;
                }
            }
        }

        /// <summary>
        /// Reads the file from the VSDP cache. If the file has changed since last
        /// file sync, it will return null.
        /// </summary>
        public static Module GetFile(string FilePath) {
            lock ( SyncLock ) {
                if ( !AllowCache.Value )
                    return null;
                if ( IsCaching )
                    return null;
                // Normalized the same way as the FileHeader keys, so a path that differs only in
                // case or surrounding spaces still matches.
                FilePath = Path.GetFullPath(FilePath).ToLower().Trim();
                if ( FileHeader.TryGetValue(FilePath, out CachedFileInfo FileInfo) ) {
                    byte[] Data = ReadFileData(FileInfo.Offset, FileInfo.SizeInBytes);
                    try {
                        return (Module)Serializer.Deserialize(new MemoryStream(Data));
                    } catch ( Exception Ex ) {
                        if ( DidDeserializeFail ) {
                            OutputWindow.Errors.WriteLine("Even after regenerating files, the deserialize failed. This is an internal error. Detais: " + Ex);
                            throw;
                        }
                        DidDeserializeFail = true;
                        OutputWindow.Errors.WriteLine("Unable to deserialize file from data. It is likely the file format changed. Recreating file cache.");
                        GenerateCachedFileList();
                        FileHeader = ReadFileHeader();
                        Module RetriedModule = GetFile(FilePath);
                        DidDeserializeFail = false;
                        return RetriedModule;
                    }
                }
                // Paths not in the cache, including files that failed to serialize or no longer
                // exist, return null.
                return null;
            }
        }
    }
}
