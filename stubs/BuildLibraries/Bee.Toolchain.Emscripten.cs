// Stand-in for Bee.Toolchain.Emscripten, the editor's Emscripten toolchain: the SDK's place, its node, and the
// compiler and linker settings, each kept as the emcc argument that it makes.
namespace Bee.Toolchain.Emscripten
{
    using System.Collections.Generic;
    using Bee.Core;
    using Bee.NativeProgramSupport;
    using NiceIO;

    public enum EmscriptenMultithreadingMode
    {
        Disabled,
        Enabled
    }

    public enum EmscriptenLineEndingsMode
    {
        Unix
    }

    public class EmscriptenSdk
    {
        public readonly NPath Path;
        public readonly EmscriptenArchitecture Architecture;

        public EmscriptenSdk(NPath path, EmscriptenArchitecture architecture)
        {
            Path = path;
            Architecture = architecture;
        }

        public NPath NodeExe => $"{Path}/node/node{HostPlatform.Exe}";
    }

    public class EmscriptenToolchain : ToolChain
    {
        public readonly EmscriptenSdk Sdk;
        readonly EmscriptenMultithreadingMode m_Multithreading;

        public EmscriptenToolchain(EmscriptenSdk sdk, string staticLibraryExtension, EmscriptenMultithreadingMode multithreading)
        {
            Sdk = sdk;
            m_Multithreading = multithreading;
            StaticLibraryFormat = new NativeProgramFormat(staticLibraryExtension);
        }

        public override string ToString() => $"Emscripten {Sdk.Architecture.Name} multithreading {m_Multithreading}";
    }

    public class EmscriptenExecutableFormat : NativeProgramFormat
    {
        public EmscriptenExecutableFormat(EmscriptenToolchain toolchain, string extension) : base(extension) {}
    }

    public class JavascriptLibrary : PrecompiledLibrary
    {
        public JavascriptLibrary(NPath path) : base(path) {}
    }

    public class PreJsLibrary : PrecompiledLibrary
    {
        public PreJsLibrary(NPath path) : base(path) {}
    }

    public class EmscriptenSettings
    {
        public readonly List<string> Flags = new List<string>();

        EmscriptenSettings With(bool enabled, string flag)
        {
            if (enabled)
                Flags.Add(flag);
            return this;
        }

        public EmscriptenSettings WithLinkTimeOptimization(bool enabled) => With(enabled, "-flto");
        public EmscriptenSettings WithMultithreading_Compiler(EmscriptenMultithreadingMode mode) => With(mode == EmscriptenMultithreadingMode.Enabled, "-pthread");
        public EmscriptenSettings WithMultithreading_Linker(EmscriptenMultithreadingMode mode) => WithMultithreading_Compiler(mode);
        public EmscriptenSettings WithMemoryInitFile(bool enabled) => With(true, $"--memory-init-file {(enabled ? 1 : 0)}");
        public EmscriptenSettings WithOptLevel(string level) => With(true, $"-O{level}");
        public EmscriptenSettings WithDebugLevel(string level) => With(true, $"-g{level}");
        public EmscriptenSettings WithOutputEol(EmscriptenLineEndingsMode mode) => With(true, $"--output_eol {mode}".ToLowerInvariant());
        public EmscriptenSettings WithNoExitRuntime(bool enabled) => WithEmscriptenSetting("EXIT_RUNTIME", enabled ? "0" : "1");
        public EmscriptenSettings WithEmitSymbolMap(bool enabled) => With(enabled, "--emit-symbol-map");
        public EmscriptenSettings WithEnableProfiling(bool enabled) => With(enabled, "--profiling-funcs");
        public EmscriptenSettings WithExportedRuntimeMethods(string[] methods) => WithEmscriptenSetting("EXPORTED_RUNTIME_METHODS", $"[{string.Join(",", methods)}]");
        public EmscriptenSettings WithEmscriptenSetting(string name, string value) => With(true, $"-s {name}={value}");
        public EmscriptenSettings WithCustomFlags_workaround(string flags) => With(!string.IsNullOrEmpty(flags), flags);
    }
}
