using System;
using System.IO;
using Xunit;

// Several library classes keep their state in static members, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.PVT.ApplicationModel.Tests
{
    /// <summary>
    /// A fresh folder under the temp folder, deleted with its contents on Dispose.
    /// </summary>
    public sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pvt-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        /// <summary>
        /// Writes text to a file of this folder and returns the file's full path.
        /// </summary>
        public string Write(string name, string text)
        {
            string file = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
            return file;
        }

        public string this[string name]
        {
            get { return System.IO.Path.Combine(Path, name); }
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }
}
