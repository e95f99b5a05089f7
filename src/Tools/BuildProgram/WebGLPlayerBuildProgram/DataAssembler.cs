/*
 * Packs a set of files into one data file: a header holding a magic string and the header's total
 * size, then one table entry per file (data offset, data length, path length, UTF-8 path), then
 * the raw file contents in table order. Setup registers Run as a build action. The dictionary keys
 * are the source files and become the action's inputs. The values are the paths stored inside the
 * pack. Run sizes the whole header before writing anything, so each entry can carry the absolute
 * offset of its file's data.
 */
namespace WebGLPlayerBuildProgram
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Bee.Core;
    using NiceIO;

    class DataAssembler
    {
        struct DataFile
        {
            public string path;
            public long length;
            public byte[] internalPath;

            public DataFile(string path, string internalPath)
            {
                this.path = path;
                // The length is taken when the entry is built and later written as a 32-bit
                // unsigned value.
                this.length = new FileInfo(path).Length;
                // Backslashes become forward slashes, so stored paths use one separator on any
                // host.
                this.internalPath = Encoding.UTF8.GetBytes(internalPath.Replace('\\', '/'));
            }
        }

        static void Run(CSharpActionContext context, Dictionary<string, string> inputFiles)
        {
            var files = new List<DataFile>();
            foreach (var inFile in inputFiles)
            {
                // Source files that do not exist are skipped silently and get no table entry.
                if (inFile.Key.ToNPath().Exists())
                {
                    files.Add(new DataFile(inFile.Key, inFile.Value));
                }
            }

            var magicNumber = Encoding.UTF8.GetBytes("UnityWebData1.0\0");
            // The header starts with the magic bytes and is followed by the 4-byte header-size
            // field.
            long offset = magicNumber.Length + 4;
            foreach (var file in files)
            {
                // Each entry adds three 4-byte fields plus its path bytes. For example, the
                // 16-byte magic plus one file stored as "a/b" gives 16 + 4 + 12 + 3 = 35, so that
                // file's data starts at byte 35.
                offset += 12 + file.internalPath.Length;
            }

            using (var stream = new BinaryWriter(File.Open(context.Targets[0].ToString(), FileMode.Create)))
            {
                stream.Write(magicNumber);
                // At this point offset equals the header length, which is also where the first
                // file's data begins.
                stream.Write((uint)offset);

                foreach (var file in files)
                {
                    stream.Write((uint)offset);
                    stream.Write((uint)file.length);
                    stream.Write((uint)file.internalPath.Length);
                    stream.Write(file.internalPath);
                    // This advances offset so the next entry points just past this file's data.
                    offset += file.length;
                }

                foreach (var file in files)
                {
                    // Contents are written in the same order as the table entries, so the recorded
                    // offsets match.
                    stream.Write(File.ReadAllBytes(file.path));
                }
            }
        }

        public NPath Setup(NPath output, Dictionary<string, string> inputFiles)
        {
            var backend = Backend.Current;

            var action = new CSharpActionArgs<Dictionary<string, string>>
            {
                Name = "Assemble WebGL Data",
                DisplayName = "Assembling WebGL Player Data file",
                Outputs =
                {
                    output
                },
                Inputs =
                {
                    inputFiles.Keys.ToNPaths(),
                },
                Method = Run,
                Argument = inputFiles
            };

            backend.AddCSharpAction(action);

            return output;
        }
    }
}
