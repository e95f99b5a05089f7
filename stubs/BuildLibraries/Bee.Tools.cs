// Stand-in for Bee.Tools, the editor's build tools: file copies and SevenZip's gzip, as build actions.
namespace Bee.Tools
{
    using System.IO;
    using System.IO.Compression;
    using Bee.Core;
    using NiceIO;

    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath destination, NPath sources)
        {
            Backend.Current.AddCSharpAction(new CSharpActionArgs
            {
                Name = "Copy",
                DisplayName = $"Copying {destination}",
                Outputs = { destination },
                Inputs = { sources },
                Method = context => File.Copy(context.Inputs[0].ToString(), context.Targets[0].ToString(), true)
            });
            return destination;
        }
    }

    public static class SevenZip
    {
        public enum CompressionFormat
        {
            Gzip
        }

        public static NPath Setup(object owner, CompressionFormat format, NPath path, NPath source)
        {
            Backend.Current.AddCSharpAction(new CSharpActionArgs
            {
                Name = "SevenZip",
                DisplayName = $"Compressing {source.FileName} ({format})",
                Outputs = { path },
                Inputs = { source },
                Method = context =>
                {
                    // Compression here uses .NET's GZipStream rather than the 7-Zip program, so
                    // the bytes can differ from the editor's, though both decompress to the same
                    // data.
                    using (var input = File.OpenRead(context.Inputs[0].ToString()))
                    using (var output = new GZipStream(File.Create(context.Targets[0].ToString()), CompressionLevel.Optimal))
                        input.CopyTo(output);
                }
            });
            return path;
        }
    }
}
