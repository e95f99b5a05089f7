// Stand-in for the editor's PlayerBuildProgramLibrary: the data that the editor hands every player build program, and
// the player build base, which does the host's part of a player build and calls the hooks that a platform overrides.
namespace PlayerBuildProgramLibrary.Data
{
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string PlatformBuildTargetDir;
        public string CompanyName;
        public string ProductName;
        public bool Development;
    }

    public class Il2CppConfig
    {
        public string[] AdditionalCppFiles;
    }

    public class EditorConfig
    {
        public string UnityVersion;
    }

    public class Plugin
    {
        public string AssetPath;
    }

    public class PluginsData
    {
        public Plugin[] Plugins;
    }
}

namespace PlayerBuildProgramLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using Bee.Core;
    using Bee.NativeProgramSupport;
    using Bee.Tools;
    using BeeBuildProgramCommon;
    using NiceIO;
    using PlayerBuildProgramLibrary.Data;
    using Unity.IL2CPP.Api;
    using Unity.IL2CPP.Bee.BuildLogic;

    public static class Packages
    {
        // Asset and package paths are relative to the Unity project folder, the working directory.
        public static NPath Resolve(this string path) => path.ToNPath().MakeAbsolute();
    }

    public abstract class PlayerBuildProgramBase : IDisposable
    {
        protected readonly BuildProgramContext m_Context;
        protected readonly NPath m_Artifacts;

        protected PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildProgramContext(args[1]);
            m_Artifacts = $"Library/Bee/artifacts/{ArtifactsSubFolderName}";
        }

        protected PlayerBuildConfig PlayerBuildConfig => m_Context.InputData.Get<PlayerBuildConfig>();
        protected Il2CppConfig Il2CppConfig => m_Context.InputData.Get<Il2CppConfig>();
        protected EditorConfig EditorConfig => m_Context.InputData.Get<EditorConfig>();
        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        protected NPath PlatformBuildTargetDir => PlayerBuildConfig.PlatformBuildTargetDir;
        protected NPath Il2CppOutput => $"{m_Artifacts}/il2cppOutput";
        protected string GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";
        protected NPath LinkerToEditorData => $"{m_Artifacts}/UnityLinkerToEditorData.json";

        protected abstract string ArtifactsSubFolderName { get; }
        protected abstract bool SupportsEngineStripping { get; }
        protected abstract bool CopyIl2CppResources { get; }
        protected abstract Func<NPath, bool> CopyIl2CppEtcFilter { get; }
        protected abstract NPath BurstPluginSourcePath { get; }
        protected abstract NPath PlayerDataDir { get; }
        protected abstract NPath PlayerPluginsDir { get; }
        protected abstract NPath PlayerBackupDir { get; }
        protected abstract NPath PlayerIl2CppDataDir { get; }
        protected abstract NPath PlayerLibDir { get; }
        protected abstract NPath BaseLibDir { get; }
        protected abstract NPath GeneratedCodeLibraryExtension { get; }
        protected abstract string Il2CppPlatformName { get; }
        protected abstract string LinkerArchitecture { get; }
        protected abstract string[] AdditionalCppFilesForIl2Cpp { get; }

        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);
        protected abstract NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain);
        protected abstract ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath);
        protected abstract IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null);

        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            yield return CopyTool.Instance().Setup($"{PlayerDataDir}/{dataRelativePath}", srcFile);
        }

        protected virtual ConversionSettings CreateIl2CppConversionSettings() => new ConversionSettings();

        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var toolchain = GetIl2CppToolChain(MakePlatformBuildLogic(new EnvironmentData()), null, null, null);
            return new Il2CppSetup(Il2CppPlatformName, CreateIl2CppConversionSettings(), toolchain,
                Il2CppNativeProgramFormatFor(toolchain), gameAssemblyOutput, Il2CppOutput);
        }

        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            NPath dataDir = $"{PlayerBuildConfig.StagingArea}/Data";
            var outputs = dataDir.Files(recurse: true).SelectMany(file => SetupPlayerDataFile(file.RelativeTo(dataDir), file)).ToList();

            foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
            {
                var pluginPath = plugin.AssetPath.Resolve();
                outputs.AddRange(SetupCopyPlugin(pluginPath, PlayerPluginsDir == null ? null : $"{PlayerPluginsDir}/{pluginPath.FileName}", plugin));
            }

            NPath gameAssembly = $"{Il2CppOutput}/build/{GameAssemblyName}";
            var il2cpp = SetupIl2Cpp(gameAssembly);
            outputs.Add(gameAssembly);
            outputs.AddRange(SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Metadata/global-metadata.dat", il2cpp.MetadataFile));

            // Mono's etc folder of the editor's install, beside the platform folder.
            if (CopyIl2CppResources)
            {
                NPath etc = $"{PlatformBuildTargetDir}/../MonoBleedingEdge/etc";
                foreach (var file in etc.Files(recurse: true).Where(CopyIl2CppEtcFilter))
                    outputs.AddRange(SetupPlayerDataFile($"{PlayerIl2CppDataDir}/etc/{file.RelativeTo(etc)}", file));
            }

            // No linker runs here: the action only writes these three values as JSON, while the
            // editor's player build runs UnityLinker to strip the managed assemblies.
            var linkerData = JsonSerializer.Serialize(new { LinkerArchitecture, SupportsEngineStripping, BaseLibDir = BaseLibDir.ToString() });
            Backend.Current.AddCSharpAction(new CSharpActionArgs
            {
                Name = "UnityLinker",
                Outputs = { LinkerToEditorData },
                Method = context => context.Targets[0].WriteAllText(linkerData)
            });
            outputs.Add(LinkerToEditorData);
            return outputs;
        }

        public void RunBuildProgram() => Backend.Current.Build(SetupPlayerBuild());

        public void Dispose()
        {
        }
    }
}
