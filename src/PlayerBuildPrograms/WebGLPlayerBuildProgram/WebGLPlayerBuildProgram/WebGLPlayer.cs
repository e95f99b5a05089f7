/*
 * Plans the WebGL player build as Bee build-graph actions: the C# code is converted by IL2CPP and
 * linked with Emscripten into a JavaScript/WebAssembly runtime, player data is packed into one
 * data file, the outputs are renamed and optionally compressed, and an HTML template and loader
 * are preprocessed with the final file names. SetupPlayerBuild drives the steps in a fixed order,
 * because later steps read state that earlier ones fill in. m_DataFiles collects data files until
 * SetupAssembleData packs them. m_BuildOutputFiles maps each output kind to its final path so the
 * loader can refer to them. Nearly every choice is driven by the WebGLPlayerBuildConfig read in
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using BeeBuildProgramCommon;
using Bee.Core;
using WebGLPlayerBuildProgram.Data;
using Bee.NativeProgramSupport;
using Bee.Toolchain.Emscripten;
using Bee.Tools;
using NiceIO;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.BuildLogic.WebGL;

namespace WebGLPlayerBuildProgram
{
    /// <summary>
    /// Player build program that overrides the generic player pipeline so that data, plugins and
    /// IL2CPP output all end up in a few web files instead of a desktop-style folder layout.
    /// </summary>
    public class WebGLPlayer : PlayerBuildProgramBase
    {
        /// <summary>
        /// Root of the platform build tools; the SDK, JS libraries, preprocessor scripts, Brotli
        /// binaries and templates are all resolved under it.
        /// </summary>
        NPath WebGLBuildToolsDir => $"{PlatformBuildTargetDir}/BuildTools";

        /// <summary>
        /// Created once in the constructor and shared by the IL2CPP platform logic, both toolchains
        /// and the node-based preprocess and demangle steps.
        /// </summary>
        private EmscriptenSdk m_EmscriptenSDK;

        protected override bool SupportsEngineStripping => true;
        /// <summary>
        /// IL2CPP resources are copied into the build only when the config asks for embedded
        /// resources.
        /// </summary>
        protected override bool CopyIl2CppResources => WebGlConfig.useEmbeddedResources;

        /// <summary>
        /// Of the etc folder, only the Mono 4.0 machine.config passes this filter.
        /// </summary>
        protected override Func<NPath, bool> CopyIl2CppEtcFilter => path => path.ToString().EndsWith("etc/mono/4.0/machine.config");

        /// <summary>
        /// Extension for static libraries; it feeds both the toolchain and
        /// GeneratedCodeLibraryExtension, so the two always match.
        /// </summary>
        private String _emscriptenStaticLibraryExtension = "a";

        /// <summary>
        /// Maps each source file path to its path inside the packed data file. A source added twice
        /// keeps only its last relative path.
        /// </summary>
        private Dictionary<string, string> m_DataFiles = new Dictionary<string, string>();

        protected override string ArtifactsSubFolderName => "WebGL";

        protected override NPath BurstPluginSourcePath => null;

        /// <summary>
        /// Sets up artifact placement, the config and the Emscripten SDK. WebGlConfig must be read
        /// here, because the overrides below read it.
        /// </summary>
        public WebGLPlayer(string[] args) : base(args)
        {
            // Installed before any artifact paths are computed, so that every later artifact
            // location goes through the short-path policy.
            ArtifactLocationPolicy.Factory = (p, c) => new ShortPathArtifactLocationPolicy(this.m_Artifacts, p, c);
			// The config arrives as build input data; all WebGL options in this class come from
			// it.
			WebGlConfig = this.m_Context.InputData.Get<WebGLPlayerBuildConfig>();

            // useWasm picks the target: WebAssembly when true, asm.js otherwise. The same flag
            // later switches memory init files, INITIAL_MEMORY and CODE_FILENAME.
            var emscriptenArchitecture =
                (WebGlConfig.useWasm ?
                    Bee.Core.EmscriptenArchitecture.Wasm :
                    Bee.Core.EmscriptenArchitecture.AsmJs);

            // Picks the host-specific SDK folder and, when that directory is missing, falls back
            // to a plain "Emscripten" folder.
            var emscriptenSDKPath = HostPlatform.IsLinux ?
                $"{WebGLBuildToolsDir}/Emscripten-linux-x64" :
                HostPlatform.IsOSX ?
                    $"{WebGLBuildToolsDir}/Emscripten-mac-x64" :
                    $"{WebGLBuildToolsDir}/Emscripten-win-x64";

            // We can remove this when Buildtools catches upto the latest version of Emscripten.
            if (!Directory.Exists(emscriptenSDKPath))
                emscriptenSDKPath = HostPlatform.IsLinux ?
                    $"{WebGLBuildToolsDir}/Emscripten" :
                    HostPlatform.IsOSX ?
                        $"{WebGLBuildToolsDir}/Emscripten" :
                        $"{WebGLBuildToolsDir}/Emscripten";

            // The SDK path is fixed at this point; later steps use it through this object only.
            m_EmscriptenSDK = new EmscriptenSdk(emscriptenSDKPath, architecture: emscriptenArchitecture);
        }

        /// <summary>
        /// Common prefix of every renamed output. For DestinationPath "/out/Game" it is
        /// "/out/Game/Build/Game", so the data file becomes "/out/Game/Build/Game.data".
        /// </summary>
        private NPath PlayerBuildFilesBasePath => $"{DestinationPath}/Build/{DestinationPath.FileName}";
        /// <summary>
        /// Data is directly at root of build folder; files outside StreamingAssets never land here
        /// anyway, since SetupPlayerDataFile sends them to the packed data file.
        /// </summary>
        protected override NPath PlayerDataDir => PlayerBuildConfig.DestinationPath; // Data is directly at root of build folder
        protected override NPath PlayerPluginsDir => null;
        protected override NPath PlayerBackupDir => null; // No Support for "Backup" on web player
        protected override NPath PlayerIl2CppDataDir => "Il2CppData"; // Data folder name changed to Il2Cpp for game assembly
        protected override NPath PlayerLibDir => null; // No Libdir on web player
        /// <summary>
        /// Prebuilt engine variation folder, e.g. "Variations/nondevelopment_mt_optsize/" for a
        /// threaded, size-optimized release build.
        /// </summary>
        protected override NPath BaseLibDir => $"{PlatformBuildTargetDir}/Variations/{VariationsPathName()}/";

		/// <summary>
		/// Gives ".a", which matches the static library format that Il2CppNativeProgramFormatFor
		/// selects.
		/// </summary>
		protected override NPath GeneratedCodeLibraryExtension => "." + _emscriptenStaticLibraryExtension;

		/// <summary>
		/// Read-only after the constructor; options are read straight from it throughout the build.
		/// </summary>
		private WebGLPlayerBuildConfig WebGlConfig { get; }

		/// <summary>
		/// The platform logic receives the same SDK instance as the player toolchain, so IL2CPP and
		/// the final link use one Emscripten install.
		/// </summary>
		protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new WebGLBuildLogic(data, m_EmscriptenSDK);
        /// <summary>
        /// IL2CPP output is built as a static library so that SetupPlayerExecutable can link it
        /// into the single "build" program.
        /// </summary>
        protected override NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.StaticLibraryFormat;

        protected override string Il2CppPlatformName => "WebGL";
        protected override string LinkerArchitecture => "EmscriptenJavaScript";

        // Override how data is layed out in the player's data directory
        // Most notable: do not take 'ForPlayerData' into existing
        protected override IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            // A few files are special-cased on some platforms and moved to the root of data directory.
            // Instead of placing them there, push them through the DataAssembler intead.
            if (!dataRelativePath.IsChildOf("StreamingAssets"))
            {
                // Records the file for DataAssembler and returns no outputs, so no copy action is
                // created for it.
                m_DataFiles[srcFile.ToString()] = dataRelativePath.ToString();
                return new NPath[0];
            }

            // Only StreamingAssets content keeps the standard layout and stays a loose file next
            // to the build.
            return base.SetupPlayerDataFile(dataRelativePath, srcFile);
        }

        /// <summary>
        /// Takes the base conversion settings and turns runtime checks on or off to match the
        /// configured exception mode.
        /// </summary>
        protected override ConversionSettings CreateIl2CppConversionSettings()
        {
            var result = base.CreateIl2CppConversionSettings();
            result.EmitMethodMap = true;
            // Stack traces are enabled only in FullWithStacktrace mode. The comparisons below
            // depend on the enum order: every mode at or above FullWithoutStacktrace also gets
            // null and array bounds checks.
            result.EnableStacktrace = WebGlConfig.exceptionMode == WebGLExceptionSupport.FullWithStacktrace;
            // In the None mode none of these checks are emitted, which goes with
            // DISABLE_EXCEPTION_CATCHING=1 at link time.
            result.EmitNullChecks = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            result.EnableArrayBoundsCheck = WebGlConfig.exceptionMode >= WebGLExceptionSupport.FullWithoutStacktrace;
            return result;
        }

        // Plugins are linked into the player executable instead of being copied
        protected override IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            // An empty sequence means no plugin copy actions; jslib and static library plugins are
            // picked up by SetupPlayerExecutable instead.
            yield break;
        }

        /// <summary>
        /// Extends the base IL2CPP setup with extra C++ files from the config, resolved through the
        /// package system.
        /// </summary>
        protected override Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var setup = base.SetupIl2Cpp(gameAssemblyOutput);
            // The selection is lazy, so each of the three uses below resolves the packages again
            // over the same list.
            var additionalCppFiles = Il2CppConfig.AdditionalCppFiles.Select(file => Packages.Resolve(file));
            // The files are compiled as sources, kept out of lumping so each is compiled on its
            // own, and compiled with UNITY_WEBGL=1 defined.
            setup.ConversionResult.GeneratedCode.Sources.Add(additionalCppFiles);
            setup.ConversionResult.GeneratedCode.NonLumpableFiles.Add(additionalCppFiles);
            setup.ConversionResult.GeneratedCode.PerFileDefines.Add("UNITY_WEBGL=1", additionalCppFiles);
            return setup;
        }

        /// <summary>
        /// Builds the Emscripten link of the whole player and returns the renamed, optionally
        /// compressed outputs. Being an iterator, it runs only when enumerated, and the enumeration
        /// fills m_BuildOutputFiles as a side effect.
        /// </summary>
        IEnumerable<NPath> SetupPlayerExecutable()
        {
            NPath webGLLibDir = $"{WebGLBuildToolsDir}/lib";
            NPath webGLPreJsDir = $"{WebGLBuildToolsDir}/prejs";
            // Empty modulesDirectory uses lib/<ModulesPathName()>; a relative one is rebased on
            // the build tools dir below; an absolute one is used as is.
            var webGLModulesDir = string.IsNullOrEmpty(WebGlConfig.modulesDirectory) ?
                $"{webGLLibDir}/{ModulesPathName()}/" :
                (NPath)WebGlConfig.modulesDirectory;
            // The check repeats the non-empty test so that the default path, which is already
            // rooted, is never rebased.
            if (!string.IsNullOrEmpty(WebGlConfig.modulesDirectory) && webGLModulesDir.IsRelative)
                webGLModulesDir = $"{WebGLBuildToolsDir}/{webGLModulesDir}";
            // Plugins come from the input data and are resolved to real paths; they are sorted
            // purely by extension.
            var pluginPaths = m_Context.InputData.Get<PluginsData>().Plugins.Select(plugin => plugin.AssetPath.Resolve());
            var jslibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "jslib").ToArray();
            // Both .bc and .a plugins are linked as static libraries, in the same way as the
            // engine modules.
            var staticLibPlugins = pluginPaths.Where(pluginPath => pluginPath.Extension == "bc" || pluginPath.Extension == "a").ToArray();

            // Library order is kept: engine JS libraries, the user pre-js placeholder, platform
            // pre-js files, the IL2CPP game assembly, engine modules, then plugins.
            var playerExecutable = new NativeProgram("build")
            {
                Libraries = {
                    webGLLibDir.FilesIfExists("*.js").Select(path => new JavascriptLibrary(path)),
                    // Placeholder for the .js file that will be passed to us as build argument
                    // (can't be added via Libraries since the native programs Setup forces us to know the list ahead of time)
                    new PreJsLibrary($"{WebGLBuildToolsDir}/UserJsprePlaceholder.js"),
                    webGLPreJsDir.FilesIfExists("*.js").Select(path => new PreJsLibrary(path)),
                    new StaticLibrary($"{Il2CppOutput}/build/{GameAssemblyName}"),
                    webGLModulesDir.FilesIfExists("*.bc").Select(path => new StaticLibrary(path)),
                    webGLModulesDir.FilesIfExists("*.a").Select(path => new StaticLibrary(path)),
                    jslibPlugins.Select(path => new JavascriptLibrary(path)),
                    staticLibPlugins.Select(path => new StaticLibrary(path)),
                },
                SupportLeafInputCaching = { false },
            };

            // With exceptions disabled, an extra pre-js logger is linked in, since
            // DISABLE_EXCEPTION_CATCHING is set to 1 below.
            if (this.WebGlConfig.exceptionMode == WebGLExceptionSupport.None)
                playerExecutable.Libraries.Add(new PreJsLibrary($"{WebGLBuildToolsDir}/ExceptionLogger.js"));

            // Link-time optimization is used only for non-development builds that optimize for
            // size or speed.
            playerExecutable
                .CompilerSettingsForEmscripten()
                .Add(compiler => compiler
                    .WithLinkTimeOptimization(!PlayerBuildConfig.Development && (WebGlConfig.optimizeForSize || WebGlConfig.optimizeForSpeed))
                );
            // The compiler threading mode follows threadsSupport, just as the linker setting and
            // the toolchain do; all three must agree.
            playerExecutable
                .CompilerSettingsForEmscripten()
                .Add(compiler =>
                    compiler.WithMultithreading_Compiler(WebGlConfig.threadsSupport ?
                    Bee.Toolchain.Emscripten.EmscriptenMultithreadingMode.Enabled :
                    Bee.Toolchain.Emscripten.EmscriptenMultithreadingMode.Disabled));

            // LD flags
            playerExecutable
                .DynamicLinkerSettingsForEmscripten()
                .Add(linker => linker
                    .WithMemoryInitFile(enabled: !WebGlConfig.useWasm)
                    .WithOptLevel(PlayerBuildConfig.Development ? "1" : WebGlConfig.optimizeForSize ? "s" : WebGlConfig.optimizeForSpeed ? "3" : "2")
                    .WithDebugLevel(PlayerBuildConfig.Development ? "2" : "0")
                    .WithOutputEol(EmscriptenLineEndingsMode.Unix)
                    .WithNoExitRuntime(true)
                    .WithEmitSymbolMap(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Minified)
                    .WithEnableProfiling(!PlayerBuildConfig.Development && WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Legacy)
                    .WithExportedRuntimeMethods(new string[] {
                        "addRunDependency",
                        "removeRunDependency",
                        // FS_createPath is referenced from file_bundle_loader.js and file_cache.js
                        "FS_createPath",
                        // FS_createDataFile is referenced from file_loader.js and file_cache.js
                        "FS_createDataFile",
                        "ccall",
                        "cwrap",
                        // Required by Emscripten to produce stack traces in JS code (like in "em-exception" JS exceptions & ABORT stack traces).
                        "stackTrace",
                    })
                    .WithMultithreading_Linker(WebGlConfig.threadsSupport ?
                        Bee.Toolchain.Emscripten.EmscriptenMultithreadingMode.Enabled :
                        Bee.Toolchain.Emscripten.EmscriptenMultithreadingMode.Disabled)
                    // Avoid data races by implementing WebGL 2.0 spec in full fledged manner
                    .WithEmscriptenSetting("FULL_ES3", "1")
                    // Make sure Emscriptens MAX_WEBGL_VERSION corresponds to what Unity reports in WebGLGraphicsDevice.cpp
                    .WithEmscriptenSetting("MAX_WEBGL_VERSION", "2")
                    // Make sure Emscripten generates an error if WebGL2 is not supported, and we use WebGL2 features.
                    .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_LOCATION", "1")
                    .WithEmscriptenSetting("GL_EXPLICIT_UNIFORM_BINDING", "1")
                    .WithEmscriptenSetting("DYNCALLS", "1")
                    .WithEmscriptenSetting("DISABLE_EXCEPTION_CATCHING", WebGlConfig.exceptionMode != WebGLExceptionSupport.None ? "0" : "1")
                    .WithEmscriptenSetting("INITIAL_MEMORY", WebGlConfig.useWasm ? $"{WebGlConfig.initialMemorySize}" : $"{WebGlConfig.totalMemory}")
                    .WithEmscriptenSetting("MAXIMUM_MEMORY", WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.NoGrowth ? $"{WebGlConfig.initialMemorySize}" : $"{WebGlConfig.maximumMemorySize}")
                    .WithEmscriptenSetting("ALLOW_MEMORY_GROWTH", WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.NoGrowth ? "0" : "1")
                    .WithEmscriptenSetting("ASSERTIONS", PlayerBuildConfig.Development ? "1" : "0")
                    .WithEmscriptenSetting("MODULARIZE", "1")
                    .WithEmscriptenSetting("EXPORT_NAME", "unityFramework")
                    .WithEmscriptenSetting("ENVIRONMENT", WebGlConfig.threadsSupport ? "web,worker" : "web")
                    // Include dependent libraries
                    // Needed by SaveLoadConfig to save & load IndexedDB files
                    .WithCustomFlags_workaround("-lidbfs.js"));

            // Player builder have to pass this option
            if (PlayerBuildConfig.Development)
                playerExecutable
                    .DynamicLinkerSettingsForEmscripten()
                    .Add(linker => linker.WithEmscriptenSetting("DEMANGLE_SUPPORT", "1"));

            // Threaded builds get a fixed pool of 8 pthreads. PROXY_TO_PTHREAD is 1 only when
            // modulesDirectory is exactly "lib/modules_testing_mt".
            if (WebGlConfig.threadsSupport)
                playerExecutable
                    .DynamicLinkerSettingsForEmscripten()
                    .Add(linker => linker
                        .WithEmscriptenSetting("PTHREAD_POOL_SIZE", "8")
                        .WithEmscriptenSetting("PROXY_TO_PTHREAD", WebGlConfig.modulesDirectory == "lib/modules_testing_mt" ? "1" : "0"));

            // Growth step settings are added only for the matching growth mode; NoGrowth already
            // got ALLOW_MEMORY_GROWTH=0 and MAXIMUM_MEMORY equal to the initial size.
            if (WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.LinearGrowth)
            {
                playerExecutable
                    .DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithEmscriptenSetting("MEMORY_GROWTH_LINEAR_STEP", $"{WebGlConfig.linearMemoryGrowthStep}"));
            }
            else if (WebGlConfig.memoryGrowthMode == WebGLMemoryGrowthMode.GeometricGrowth)
            {
                playerExecutable
                    .DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithEmscriptenSetting("MEMORY_GROWTH_GEOMETRIC_STEP", $"{WebGlConfig.geometricMemoryGrowthStep}"));
                playerExecutable
                    .DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithEmscriptenSetting("MEMORY_GROWTH_GEOMETRIC_CAP", $"{WebGlConfig.memoryGeometricGrowthCap}"));
            }

            // User linker arguments from the config are added last, after all flags generated
            // here.
            playerExecutable
                .DynamicLinkerSettingsForEmscripten().Add(linker => linker.WithCustomFlags_workaround(WebGlConfig.emscriptenLinkerArgs));

            // Same construction as the IL2CPP toolchain, so the library extension and threading
            // mode match the game assembly being linked.
            EmscriptenToolchain toolchain = CreateToolchain();

            // The executable is emitted as a .js file; the linker writes its companion files next
            // to it under the same base name.
            var exeFormat = new EmscriptenExecutableFormat(toolchain, "js");

            // Always uses the Release code-gen configuration. Development-vs-release differences
            // come only through the explicit flags above.
            var playerDeployed = playerExecutable.SetupSpecificConfiguration(
                new NativeProgramConfiguration(CodeGen.Release, toolchain, true), exeFormat);

            // Kick off the post-processing steps
            // Awkwardly, the build is just a single js file that gets emitted,
            // With extra .data and .mem files being emitted by the liker due to the js output file name
            foreach (var path in playerDeployed.Paths)
            {
                // Symbols are minified and demangled first; "build.js" is wrapped into the
                // framework file; all other outputs such as the .wasm go straight to renaming and
                // compression.
                if (path.FileName.EndsWith("js.symbols") || path.FileName.EndsWith("js.symbols.stripped"))
                    yield return SetupPostProcessBuildFile(SetupSymbolStripping(path));
                else if (path.FileName.EndsWith("build.js"))
                    yield return SetupPostProcessBuildFile(SetupAssembleFramework(path));
                else
                    yield return SetupPostProcessBuildFile(path);
            }
        }

        /// <summary>
        /// Builds a new toolchain on each call; both the player link and IL2CPP use this factory.
        /// </summary>
        private EmscriptenToolchain CreateToolchain()
        {
            return new EmscriptenToolchain(m_EmscriptenSDK,
                _emscriptenStaticLibraryExtension,
                WebGlConfig.threadsSupport ? EmscriptenMultithreadingMode.Enabled : EmscriptenMultithreadingMode.Disabled);
        }

        /// <summary>
        /// Ignores the passed architecture and paths; IL2CPP always builds with the Emscripten
        /// toolchain for this platform.
        /// </summary>
        protected override ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            return CreateToolchain();
        }

        // allow for passing bee settings to emscripten
        string PreprocessorArgument(string variable, string value)
        {
            var escaped = new StringBuilder();

            // emscripten is using javascript string & regex escaping

            foreach (var character in value)
                if ((('0' <= character && character <= '9') || ('a' <= character && character <= 'z')
                    || ('A' <= character && character <= 'Z') || (character == ' ') || (character == '.')) || (character == '/'))
                    escaped.Append(character);
                else
                    escaped.Append(@"\" + (character < 256 ? "x" : "u") + ((int)character).ToString(character < 256 ? "x2" : "x4"));

            // Produces a leading space plus a quoted name='value' pair, so the results can be
            // concatenated into one argument string.
            return $" \"{variable}='{escaped}'\"";
        }

        /// <summary>
        /// Booleans become the bare words true or false, with no quotes around the value.
        /// </summary>
        string PreprocessorArgument(string variable, bool value)
        {
            return $" \"{variable}={(value ? "true" : "false")}\"";
        }

        string PreprocessorArgument(string variable, int value)
        {
            return $" \"{variable}={value}\"";
        }

        /// <summary>
        /// Adds one node action that runs Preprocess.js on a source file to produce destination,
        /// with optional minification, and returns destination.
        /// </summary>
        NPath SetupPreprocessJSFile(NPath source, NPath destination, NPath webglIncludes, bool minify, string arguments)
        {
            var backend = Backend.Current;
            // The command changes into the build tools dir first, so the output path is made
            // absolute; source and include paths are passed as they are.
            backend.AddShellCommandAction(new ShellCommandArgs()
            {
                Name = "PreprocessJS",
                DisplayName = $"Preprocessing JavaScript {destination.FileName}",
                Outputs = { destination },
                Inputs = { source },
                Command = $"{FilesHelper.ChangeWorkingDirCommand} {WebGLBuildToolsDir.InQuotes()} && {m_EmscriptenSDK.NodeExe.InQuotes()}",
                Arguments = {
                    $"{WebGLBuildToolsDir}/Preprocess.js".InQuotes(),
                    PreprocessorArgument("locals.cwd", WebGLBuildToolsDir.ToString()),
                    PreprocessorArgument("locals.inputPath", source.ToString()),
                    PreprocessorArgument("locals.outputPath", destination.MakeAbsolute().ToString()),
                    PreprocessorArgument("locals.webglIncludes", webglIncludes.ToString()),
                    PreprocessorArgument("locals.minifyOutput", minify),
                    arguments,
                }
            });
            return destination;
        }

        /// <summary>
        /// Adds the two fixed resource files to m_DataFiles and packs everything recorded so far
        /// into webgl.data, whose "data" extension becomes its output key.
        /// </summary>
        IEnumerable<NPath> SetupAssembleData()
        {
            // Keys are source paths and values are paths inside the data file, so these entries
            // replace any earlier entry for the same source.
            m_DataFiles[$"{WebGLBuildToolsDir}/data/unity_default_resources"] = "Resources/unity_default_resources";
            m_DataFiles[$"{PlayerBuildConfig.StagingArea}/Data/Resources/unity_builtin_extra"] = "Data/Resources/unity_builtin_extra";
            // The mapping must be complete at this point; any SetupPlayerDataFile call made after
            // this one would not reach the data file.
            NPath dataTmp = new DataAssembler().Setup($"{m_Artifacts}/webgl.data", m_DataFiles);
            yield return SetupPostProcessBuildFile(dataTmp);
        }

        NPath SetupCompressAndMarkBrotli(NPath input, NPath output)
        {
            // Chooses the Brotli binary for the host OS from the build tools folder.
            var emBrotli = $"{WebGLBuildToolsDir}/Brotli/{ HostPlatform.Pick("linux_x86_64", "macos", "win_x86_64")}/brotli{HostPlatform.Exe}";
            var backend = Backend.Current;
            backend.AddAction("Brotli",
                targetFiles: new[] { output },
                inputs: new[] { input },
                executableStringFile: emBrotli.InQuotes(),
                arguments: new[] {
                    "-o", output.InQuotes(),
                    "-i", input.InQuotes(),
                    // The comment is used by UnityWebRequest & WebGLGraphicsAPICheck in Editor to check if the br file is actually in br Format (Works only with the local disk build, not in stevedore).
                    "--comment", "\"UnityWeb Compressed Content (brotli)\"",
                },
                allowUnexpectedOutput: false,    // needs to produce zero bytes!
                supportsResponseFile: true,
                responseFileSeparator: " ",
                envVars: null,
                inputDependencies: null);
            return output;
        }

        NPath SetupCompressAndMarkGzip(NPath input, NPath output)
        {
            // Gzip is done in two actions: 7-Zip writes "<input>.unmarked", then GzipMarker turns
            // it into the final output.
            var compressed = SevenZip.Setup(
                this,
                format: SevenZip.CompressionFormat.Gzip,
                path: $"{input}.unmarked",
                source: input);

            // Returns the marker output, so callers see only the final path.
            return GzipMarker.Setup(compressed, output);
        }

        /// <summary>
        /// Outputs of development builds are copied uncompressed; otherwise the format decides.
        /// This matches GetBuildExtension, which adds no suffix in the same cases.
        /// </summary>
        private NPath SetupCompression(NPath input, NPath output)
        {
            // Development builds remain uncompressed
            if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return SetupCompressAndMarkBrotli(input, output);
            if (!PlayerBuildConfig.Development && WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return SetupCompressAndMarkGzip(input, output);
            // Covers development builds and the Disabled format: a plain copy to the renamed path.
            return CopyTool.Instance().Setup(destination: output, sources: input);
        }

        // Returns the extension that assets will have after post processing.
        private string GetBuildExtension()
        {
            // Examples: development gives ""; Gzip with fallback gives ".unityweb"; Brotli without
            // fallback gives ".br".
            if (PlayerBuildConfig.Development || WebGlConfig.compressionFormat == WebGLCompressionFormat.Disabled)
                return "";

            // The fallback suffix wins over the format-specific one whenever compression is
            // active.
            if (WebGlConfig.decompressionFallback)
                return ".unityweb";

            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Gzip)
                return ".gz";

            if (WebGlConfig.compressionFormat == WebGLCompressionFormat.Brotli)
                return ".br";

            // Any other enum value stops the build instead of producing an output with no suffix.
            throw new InvalidDataException($"Unknown WebGL compression format: '{WebGlConfig.compressionFormat}'");
        }

        /// <summary>
        /// Maps output kinds ("data", "wasm", "framework.js", "worker.js", "symbols.json", …) to
        /// their final paths. It is filled by GetOutputFilePath and read by
        /// GetPreprocessorArguments.
        /// </summary>
        private Dictionary<string, NPath> m_BuildOutputFiles = new Dictionary<string, NPath>();
        /// <summary>
        /// Computes the final name for a build output and records it in m_BuildOutputFiles.
        /// Example: "x.framework.js" with Gzip and no fallback becomes
        /// "&lt;base&gt;.framework.js.gz".
        /// </summary>
        private NPath GetOutputFilePath(NPath path)
        {
            string outputName;
            //Keep worker.js as worker.js, even though it's generated from an object file
            if (path.FileName.EndsWith("worker.js"))
                outputName = "worker.js";
            else if (path.FileName.EndsWith("framework.js"))
                outputName = "framework.js";
            else if (path.FileName.EndsWith("symbols.json"))
                outputName = "symbols.json";
            else
                outputName = path.Extension;

            // Known multi-part names keep their full suffix; any other file keeps only its last
            // extension, so "build.wasm" becomes "<base>.wasm".
            NPath filepath = $"{PlayerBuildFilesBasePath}.{outputName}";
            // With hash naming, the file is named "<md5>.<last extension>" in the same Build
            // folder, so "framework.js" becomes "<md5>.js" there.
            if (WebGlConfig.nameFilesAsHashes)
            {
                // Hashes the file contents if it already exists while the graph is being set up,
                // and otherwise hashes the path text.
                var data = path.Exists() ? path.ReadAllBytes() : Encoding.UTF8.GetBytes(path.ToString());
                var md5 = string.Join(string.Empty, m_Hash.ComputeHash(data).Select(b => b.ToString("x2")));
                filepath = $"{filepath.Parent}/{md5}.{path.Extension}";
            }

            // The compression suffix is added after hashing, so the hash never covers the suffix.
            filepath += GetBuildExtension();
            // A second output of the same kind replaces the first, and only the last one reaches
            // the loader.
            m_BuildOutputFiles[outputName] = filepath;
            return filepath;
        }

        /// <summary>
        /// Common last step for every output: rename through GetOutputFilePath, then compress or
        /// copy to that name.
        /// </summary>
        NPath SetupPostProcessBuildFile(NPath path)
        {
            var src = GetOutputFilePath(path);
            return SetupCompression(path, src);
        }

        /// <summary>
        /// One MD5 instance shared by all GetOutputFilePath calls.
        /// </summary>
        private HashAlgorithm m_Hash = MD5.Create();

        /// <summary>
        /// Extracts a minification map from the linker symbols, then runs Demangle.js on a copy of
        /// it and returns the resulting .symbols.json.
        /// </summary>
        NPath SetupSymbolStripping(NPath symbolsPath)
        {
            // For "build.js.symbols" the demangled file is "build.js.symbols.json" in the same
            // folder, which renaming then reduces to the "symbols.json" kind.
            var map = MinificationMapExtractor.Setup(symbolsPath, $"{symbolsPath}.minificationMap");
            NPath demangleOutput = $"{symbolsPath.Parent}/{symbolsPath.FileNameWithoutExtension}.symbols.json";

            NPath demangle = $"{WebGLBuildToolsDir}/Demangle.js";
            var backend = Backend.Current;
            // The map is copied to the output path first, then the demangle script rewrites it in
            // place; that is why the script only gets the absolute output path.
            backend.AddShellCommandAction(new ShellCommandArgs()
            {
                Name = "Demangle",
                DisplayName = "Extracting symbol map",
                Outputs = { demangleOutput },
                Inputs = { demangle, map },
                Command = $"{FilesHelper.CopyCommand} {map.InQuotes(SlashMode.Native)} {demangleOutput.InQuotes(SlashMode.Native)} && {FilesHelper.ChangeWorkingDirCommand} {WebGLBuildToolsDir.InQuotes(SlashMode.Native)} && {m_EmscriptenSDK.NodeExe.InQuotes(SlashMode.Native)}",
                Arguments = { demangle.InQuotes(), demangleOutput.MakeAbsolute().InQuotes() }
            });
            return demangleOutput;
        }

        /// <summary>
        /// Wraps the linked "build.js" into "&lt;name&gt;.framework.js" together with any .jspre
        /// plugins, taking threading into account.
        /// </summary>
        NPath SetupAssembleFramework(NPath source)
        {
            // For "build.js" the destination is "build.framework.js", which GetOutputFilePath
            // recognises as the "framework.js" kind.
            var destination = $"{source.Parent}/{source.FileNameWithoutExtension}.framework.js";

            var libraries = m_Context.InputData.Get<PluginsData>().Plugins.
                Select(plugin => plugin.AssetPath.Resolve()).Where(
                pluginPath => pluginPath.Extension == "jspre").ToArray();
            // jspre plugins are not linked as Emscripten libraries above; they only enter the
            // build here.
            return FrameworkAssembler.Setup(WebGlConfig.threadsSupport, destination, source, libraries);
        }

        /// <summary>
        /// Name of the engine module folder. Examples: development plus threads gives
        /// "modules_development_mt"; a release build optimized for size gives "modules_optsize".
        /// </summary>
        string ModulesPathName()
        {
            var path = "modules";

            if (PlayerBuildConfig.Development)
                path += "_development";

            if (WebGlConfig.threadsSupport)
                path += "_mt";

            if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize)
                path += "_optsize";

            return path;
        }

        /// <summary>
        /// Same suffix rules as ModulesPathName, but the base is "development" or "nondevelopment";
        /// used by BaseLibDir.
        /// </summary>
        string VariationsPathName()
        {
            var path = PlayerBuildConfig.Development ? "development" : "nondevelopment";

            if (WebGlConfig.threadsSupport)
                path += "_mt";

            if (!PlayerBuildConfig.Development && WebGlConfig.optimizeForSize)
                path += "_optsize";

            return path;
        }

        protected override string[] AdditionalCppFilesForIl2Cpp => new string[] {};

        /// <summary>
        /// The order matters: the loader arguments read m_BuildOutputFiles, which the executable
        /// and data steps fill in. ToList forces each lazy step to run before the next one starts.
        /// </summary>
        public override IEnumerable<NPath> SetupPlayerBuild()
        {
            // The generic player steps run first and are fully enumerated before any
            // WebGL-specific step.
            var initialOutputs = base.SetupPlayerBuild().ToList();
            var plainBuildOutputs = SetupPlayerExecutable().ToList();
            var outputsFromEditor = SetupEditorBuildOutput().ToList();
            var playerDataOutputs = SetupAssembleData().ToList();
            var playerTemplateOutputs = SetupLoaderAndTemplate().ToList();

            // Order-only dependencies make each template and loader output wait for the player
            // build outputs without being rebuilt when their contents change.
            foreach (var output in playerTemplateOutputs)
                Backend.Current.AddDependency(output, plainBuildOutputs, DependencyKind.OrderOnly);

            return initialOutputs.Concat(plainBuildOutputs).Concat(outputsFromEditor).Concat(playerDataOutputs).Concat(playerTemplateOutputs);
        }

        /// <summary>
        /// Preprocesses the loader script and the chosen HTML template into the destination folder,
        /// and copies an optional background image into Build.
        /// </summary>
        IEnumerable<NPath> SetupLoaderAndTemplate()
        {
            var webGLIncludesPath = $"{WebGLBuildToolsDir}/WebGLTemplates/WebGLIncludes";

            var loaderPath = $"{PlayerBuildFilesBasePath}.loader.js";
            // Computed on first enumeration, which by then has the final output file names.
            string preprocessorArguments = GetPreprocessorArguments(loaderPath);

            // The loader is minified in release builds only, and is written to "<base>.loader.js"
            // next to the other outputs.
            yield return SetupPreprocessJSFile(
                "UnityLoader/UnityLoader.js".ToNPath(),
                loaderPath,
                webGLIncludesPath,
                !PlayerBuildConfig.Development,
                preprocessorArguments);

            // Every file of the template is visited recursively and placed at the same relative
            // path under the destination folder.
            var templateDir = (NPath)WebGlConfig.templatePath;
            foreach (var sourceFile in templateDir.Files(recurse: true))
            {
                var relativePath = sourceFile.RelativeTo(templateDir);
                var dest = $"{DestinationPath}/{relativePath}";

                // Unity thumbnails are only needed within Unity.
                if (sourceFile.FileName == "thumbnail.png")
                    continue;

                // Text formats go through the preprocessor, .meta files are dropped, and
                // everything else is copied as is.
                switch (sourceFile.Extension)
                {
                    case "html":
                    case "php":
                    case "css":
                    case "js":
                    case "json":
                    case "webmanifest":
                        // Template files are never minified, but receive the same arguments as the
                        // loader.
                        yield return SetupPreprocessJSFile(
                            sourceFile,
                            destination: dest,
                            webGLIncludesPath,
                            minify: false,
                            preprocessorArguments);
                        break;
                    // Produces no output, so the .meta file does not appear in the build.
                    case "meta":
                        // Skip
                        break;
                    // Binary and unknown file types, such as images, are copied unchanged.
                    default:
                        yield return CopyTool.Instance().Setup(destination: dest, sources: sourceFile);
                        break;
                }
            }
            // The Build directory contains resources other than template files.
            // Here we copy over only those that we have added during player building. (i.e background-image)
            if (!String.IsNullOrEmpty(WebGlConfig.backgroundImage))
            {
                // Copied under its file name only, which matches BACKGROUND_FILENAME in the
                // preprocessor arguments.
                var backgroundImgPath = new NPath(WebGlConfig.backgroundImage);
                yield return CopyTool.Instance().Setup(destination: $"{DestinationPath}/Build/{backgroundImgPath.FileName}", sources: backgroundImgPath);
            }
        }

        /// <summary>
        /// Builds the argument string for the loader and templates. The dictionary lookups throw if
        /// the matching output has not been set up yet, which is why the call order in
        /// SetupPlayerBuild matters.
        /// </summary>
        private string GetPreprocessorArguments(NPath loaderPath)
        {
            // "data" and "framework.js" are always required; the worker, code and symbols entries
            // are looked up only when their option is on.
            string buildDataFilename = m_BuildOutputFiles["data"].FileName;
            string buildFrameworkFileName = m_BuildOutputFiles["framework.js"].FileName;

            // Unused names are passed as empty strings, not left out, so the templates always
            // receive every variable.
            string buildWorkerFileName = WebGlConfig.threadsSupport ? m_BuildOutputFiles["worker.js"].FileName : "";
            string buildCodeFileName = WebGlConfig.useWasm ? m_BuildOutputFiles["wasm"].FileName : "";
            string buildSymbolsFilename =
                !PlayerBuildConfig.Development && (WebGlConfig.debugSymbolMode == WebGLDebugSymbolMode.Minified)
                ? m_BuildOutputFiles["symbols.json"].FileName : "";
            string buildBackgroundFilename = !String.IsNullOrEmpty(WebGlConfig.backgroundImage) ? new NPath(WebGlConfig.backgroundImage).FileName : "";

            // Each helper call adds a leading space, so plain concatenation yields a
            // space-separated argument list.
            var args = "";
            args += PreprocessorArgument("COMPANY_NAME", PlayerBuildConfig.CompanyName);
            args += PreprocessorArgument("PRODUCT_NAME", PlayerBuildConfig.ProductName);
            args += PreprocessorArgument("PRODUCT_VERSION", WebGlConfig.bundleVersion);
            args += PreprocessorArgument("WIDTH", WebGlConfig.defaultWebScreenWidth);
            args += PreprocessorArgument("HEIGHT", WebGlConfig.defaultWebScreenHeight);
            args += PreprocessorArgument("SPLASH_SCREEN_STYLE", WebGlConfig.splashScreenStyle);
            args += PreprocessorArgument("BACKGROUND_COLOR", WebGlConfig.backgroundColor);
            args += PreprocessorArgument("DATA_FILENAME", buildDataFilename);
            args += PreprocessorArgument("FRAMEWORK_FILENAME", buildFrameworkFileName);
            args += PreprocessorArgument("WORKER_FILENAME", buildWorkerFileName);
            args += PreprocessorArgument("CODE_FILENAME", buildCodeFileName);
            args += PreprocessorArgument("MEMORY_FILENAME", ""); // No longer used
            args += PreprocessorArgument("SYMBOLS_FILENAME", buildSymbolsFilename);
            args += PreprocessorArgument("BACKGROUND_FILENAME", buildBackgroundFilename);
            args += PreprocessorArgument("USE_WASM", WebGlConfig.useWasm);
            args += PreprocessorArgument("USE_THREADS", WebGlConfig.threadsSupport);
            args += PreprocessorArgument("USE_WEBGL_1_0", WebGlConfig.useWebGL10);
            args += PreprocessorArgument("USE_WEBGL_2_0", WebGlConfig.useWebGL20);
            args += PreprocessorArgument("WEBGL_POWER_PREFERENCE", (int)WebGlConfig.powerPreference);
            args += PreprocessorArgument("USE_DATA_CACHING", WebGlConfig.dataCaching);
            // Empty for development builds or when fallback is off; otherwise the compression
            // format's enum name.
            args += PreprocessorArgument("DECOMPRESSION_FALLBACK", PlayerBuildConfig.Development || !WebGlConfig.decompressionFallback ? "" : WebGlConfig.compressionFormat.ToString());
            args += PreprocessorArgument("DEVELOPMENT_PLAYER", PlayerBuildConfig.Development);
            args += PreprocessorArgument("UNITY_VERSION", EditorConfig.UnityVersion);
            args += PreprocessorArgument("SHOW_DIAGNOSTICS", WebGlConfig.showDiagnostics);
            args += PreprocessorArgument("CLOSE_ON_QUIT", WebGlConfig.isTestRun);

            // Custom template keys are added after the built-in variables and before
            // LOADER_FILENAME.
            foreach (var entry in WebGlConfig.templateCustomKeys)
                args += PreprocessorArgument(entry.key, entry.value);

            // script to load the actual build
            args += PreprocessorArgument("LOADER_FILENAME", loaderPath.FileName);
            // LOADER_FILENAME holds only the file name, since the loader sits in Build next to the
            // files it loads.
            return args;
        }

        /// <summary>
        /// Copies files the Editor reads after the build into Temp/EditorBuildOutput.
        /// </summary>
        IEnumerable<NPath> SetupEditorBuildOutput()
        {
            // Copy the linker data for the editor to Temp/EditorBuildOutput.
            yield return FilesHelper.SetupCopyFile($"Temp/EditorBuildOutput/{LinkerToEditorData.FileName}", LinkerToEditorData);

            // Copy the Il2CppOutput/cpp/Symbols/MethodMap.tsv to Temp/EditorBuildOutput as well.
            NPath symbolMapFile = $"{Il2CppOutput}/cpp/Symbols/MethodMap.tsv";
            // The method map comes from IL2CPP output; CreateIl2CppConversionSettings turns on
            // EmitMethodMap.
            yield return FilesHelper.SetupCopyFile($"Temp/EditorBuildOutput/{symbolMapFile.FileName}", symbolMapFile);
        }
    }
}
