// Stand-in for Bee.NativeProgramSupport, the editor's native program model. A program's link is one build action in
// Emscripten's place: the script holds the emcc flags and the pre-js and JavaScript libraries, the wasm or mem file the
// static libraries' bytes, the symbol map a line per static library, and the worker a plain worker script.
namespace Bee.NativeProgramSupport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Bee.Core;
    using Bee.Toolchain.Emscripten;
    using NiceIO;

    public enum CodeGen
    {
        Release
    }

    public class NativeProgramFormat
    {
        public readonly string Extension;

        public NativeProgramFormat(string extension)
        {
            Extension = extension;
        }
    }

    public class ToolChain
    {
        public NativeProgramFormat StaticLibraryFormat { get; protected set; }
    }

    public class NativeProgramConfiguration
    {
        public readonly CodeGen CodeGen;
        public readonly ToolChain ToolChain;

        public NativeProgramConfiguration(CodeGen codeGen, ToolChain toolChain, bool lump)
        {
            CodeGen = codeGen;
            ToolChain = toolChain;
        }
    }

    public class ArtifactLocationPolicy
    {
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory;

        public NPath ArtifactsFolder { get; protected set; }
    }

    public class PrecompiledLibrary
    {
        public readonly NPath Path;

        public PrecompiledLibrary(NPath path)
        {
            Path = path;
        }
    }

    public class StaticLibrary : PrecompiledLibrary
    {
        public StaticLibrary(NPath path) : base(path) {}
    }

    public class BuiltNativeProgram
    {
        public NPath[] Paths;
    }

    public class NativeProgram
    {
        public readonly string Name;
        public List<PrecompiledLibrary> Libraries = new List<PrecompiledLibrary>();
        public List<bool> SupportLeafInputCaching = new List<bool>();
        public List<NPath> Sources = new List<NPath>();
        public List<NPath> NonLumpableFiles = new List<NPath>();
        public Dictionary<string, IEnumerable<NPath>> PerFileDefines = new Dictionary<string, IEnumerable<NPath>>();

        readonly List<Func<EmscriptenSettings, EmscriptenSettings>> m_CompilerSettings = new List<Func<EmscriptenSettings, EmscriptenSettings>>();
        readonly List<Func<EmscriptenSettings, EmscriptenSettings>> m_LinkerSettings = new List<Func<EmscriptenSettings, EmscriptenSettings>>();

        public NativeProgram(string name)
        {
            Name = name;
        }

        public List<Func<EmscriptenSettings, EmscriptenSettings>> CompilerSettingsForEmscripten() => m_CompilerSettings;
        public List<Func<EmscriptenSettings, EmscriptenSettings>> DynamicLinkerSettingsForEmscripten() => m_LinkerSettings;

        /// <summary>
        /// Sources, NonLumpableFiles and PerFileDefines play no part here: nothing is compiled, and
        /// the link's inputs are only the libraries' paths, whereas Bee's NativeProgram compiles
        /// its sources and links the objects.
        /// </summary>
        public BuiltNativeProgram SetupSpecificConfiguration(NativeProgramConfiguration config, NativeProgramFormat format)
        {
            var flags = m_CompilerSettings.Concat(m_LinkerSettings).Aggregate(new EmscriptenSettings(), (settings, with) => with(settings)).Flags;
            NPath folder = ArtifactLocationPolicy.Factory(this, config).ArtifactsFolder;
            NPath main = $"{folder}/{Name}.{format.Extension}";
            var paths = new List<NPath> { main };
            if (((EmscriptenToolchain)config.ToolChain).Sdk.Architecture == EmscriptenArchitecture.Wasm)
                paths.Add($"{folder}/{Name}.wasm");
            if (flags.Contains("--memory-init-file 1"))
                paths.Add($"{main}.mem");
            if (flags.Contains("--emit-symbol-map"))
                paths.Add($"{main}.symbols");
            if (flags.Contains("-pthread"))
                paths.Add($"{folder}/{Name}.worker.js");

            Backend.Current.AddCSharpAction(new CSharpActionArgs
            {
                Name = "Link",
                DisplayName = $"Linking {main.FileName}",
                Outputs = { paths },
                Inputs = { Libraries.Select(library => library.Path) },
                Method = context => Link(flags, paths)
            });
            return new BuiltNativeProgram { Paths = paths.ToArray() };
        }

        // Emscripten's symbol map writes the bytes of a name that are not ASCII as \xx.
        static string Escape(string name) => string.Concat(Encoding.UTF8.GetBytes(name).Select(b => b < 128 ? $"{(char)b}" : $"\\{b:x2}"));

        void Link(List<string> flags, List<NPath> paths)
        {
            var script = new StringBuilder($"// emcc {string.Join(" ", flags)}\n");
            foreach (var library in Libraries.OfType<PreJsLibrary>().Concat<PrecompiledLibrary>(Libraries.OfType<JavascriptLibrary>()))
                script.Append(library.Path.ReadAllText()).Append('\n');
            paths[0].WriteAllText(script.ToString());

            var staticLibraries = Libraries.OfType<StaticLibrary>().ToList();
            foreach (var path in paths.Skip(1))
            {
                if (path.Extension == "symbols")
                    path.WriteAllText(string.Join("\n", staticLibraries.Select((library, index) => $"{index}:{Escape(library.Path.FileNameWithoutExtension)}")));
                else if (path.Extension == "js")
                    path.WriteAllText("// pthread worker: runs the script that it is sent\nself.onmessage = function (e) { importScripts(e.data.urlOrBlob); };\n");
                else
                    File.WriteAllBytes(path.ToString(), staticLibraries.SelectMany(library => library.Path.ReadAllBytes()).ToArray());
            }
        }
    }
}
