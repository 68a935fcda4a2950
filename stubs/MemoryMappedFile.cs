// Replacement for Windows named shared memory, which .NET has no named maps for on Linux: a named map is a file of
// that name in a shared temp folder (<temp>/MercatorPenguinMaps), mapped with
// System.IO.MemoryMappedFiles. Being in the program's namespace, it is the one that Program2 binds to.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace PenguinServerMercatorInstance
{
    public sealed class MemoryMappedFile : IDisposable
    {
        public static string Folder => Path.Combine(Path.GetTempPath(), "MercatorPenguinMaps");

        private readonly System.IO.MemoryMappedFiles.MemoryMappedFile map;
        private readonly string path;
        private readonly bool owner;

        private MemoryMappedFile(string name, long capacity, bool create)
        {
            Directory.CreateDirectory(Folder);
            path = Path.Combine(Folder, name);
            owner = create;
            if (create && File.Exists(path))
                throw new IOException($"Map \"{name}\" already exists.");
            if (!create && !File.Exists(path))
                throw new FileNotFoundException($"Map \"{name}\" does not exist.", path);
            map = System.IO.MemoryMappedFiles.MemoryMappedFile.CreateFromFile(path, create ? FileMode.CreateNew : FileMode.Open, null, create ? capacity : 0, MemoryMappedFileAccess.ReadWrite);
        }

        public static MemoryMappedFile CreateNew(string name, long capacity) => new MemoryMappedFile(name, capacity, true);
        public static MemoryMappedFile OpenExisting(string name) => new MemoryMappedFile(name, 0, false);
        public MemoryMappedViewStream CreateViewStream() => map.CreateViewStream();

        public void Dispose()
        {
            map.Dispose();
            if (owner)
                try { File.Delete(path); } catch { }
        }
    }
}
