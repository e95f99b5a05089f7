// Stand-in for IL2CPP's build logic in the editor. Its one action writes, from what it was handed (the platform name,
// the conversion settings, the toolchain and its format, the generated code's sources and their per-file defines),
// the game assembly, the metadata file and, when the settings ask for it, the method map.
namespace Unity.IL2CPP.Api
{
    public class ConversionSettings
    {
        public bool EmitMethodMap { get; set; }
        public bool EnableStacktrace { get; set; }
        public bool EmitNullChecks { get; set; }
        public bool EnableArrayBoundsCheck { get; set; }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using global::Bee.Core;
    using global::Bee.NativeProgramSupport;
    using NiceIO;
    using Unity.IL2CPP.Api;

    public class EnvironmentData
    {
    }

    public class PlatformBuildLogic
    {
    }

    public class ConversionResult
    {
        public readonly NativeProgram GeneratedCode = new NativeProgram("GameAssembly");
    }

    public class Il2CppSetup
    {
        public readonly ConversionResult ConversionResult = new ConversionResult();
        public readonly NPath MetadataFile;

        public Il2CppSetup(string platformName, ConversionSettings settings, ToolChain toolchain, NativeProgramFormat format, NPath gameAssembly, NPath outputDir)
        {
            MetadataFile = $"{outputDir}/data/Metadata/global-metadata.dat";
            NPath methodMap = $"{outputDir}/cpp/Symbols/MethodMap.tsv";
            var code = ConversionResult.GeneratedCode;
            var outputs = new List<NPath> { gameAssembly, MetadataFile };
            if (settings.EmitMethodMap)
                outputs.Add(methodMap);

            Backend.Current.AddCSharpAction(new CSharpActionArgs
            {
                Name = "Il2Cpp",
                DisplayName = $"Converting and building {gameAssembly.FileName} with IL2CPP",
                Outputs = { outputs },
                Inputs = code.Sources,
                Method = context =>
                {
                    var header = $"il2cpp --platform={platformName} --toolchain=\"{toolchain}\" --format={format.Extension} {JsonSerializer.Serialize(settings)}";
                    var sources = code.Sources.Select(source => source + string.Concat(code.PerFileDefines
                        .Where(define => define.Value.Any(file => file.ToString() == source.ToString()))
                        .Select(define => $" -D{define.Key}")));
                    gameAssembly.WriteAllText(string.Join("\n", sources.Prepend(header)) + "\n");
                    MetadataFile.WriteAllText(header + "\n");
                    if (settings.EmitMethodMap)
                        methodMap.WriteAllText(string.Concat(code.Sources.Select(source => $"{source.FileNameWithoutExtension}\t{source}\n")));
                }
            });
        }
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic.WebGL
{
    using global::Bee.Toolchain.Emscripten;

    public class WebGLBuildLogic : PlatformBuildLogic
    {
        public WebGLBuildLogic(EnvironmentData data, EmscriptenSdk sdk)
        {
        }
    }
}
