/*
 * Builds the example with one WebGL setting changed per case and checks where that setting shows
 * up. The places checked are the emcc command kept as the first line of the framework file, the
 * texts inside the code and data files, and the loader. Most cases are development builds, whose
 * files are read directly as text under their plain names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    // Each WebGL setting, seen in the link's emcc line, the game assembly inside the code file, the data file and the loader.
    public class WebGLSettingsTests
    {
        /// <summary>
        /// The framework file starts with the emcc command as a comment line; only that line is
        /// returned.
        /// </summary>
        static string Emcc(ExampleBuild build) => build.BuildText("ExampleGame.framework.js").Split('\n')[0];

        [Theory]
        [InlineData("None", true, "-s DISABLE_EXCEPTION_CATCHING=1", "\"EnableStacktrace\":false,\"EmitNullChecks\":false,\"EnableArrayBoundsCheck\":false")]
        [InlineData("FullWithoutStacktrace", false, "-s DISABLE_EXCEPTION_CATCHING=0", "\"EnableStacktrace\":false,\"EmitNullChecks\":true,\"EnableArrayBoundsCheck\":true")]
        [InlineData("FullWithStacktrace", false, "-s DISABLE_EXCEPTION_CATCHING=0", "\"EnableStacktrace\":true,\"EmitNullChecks\":true,\"EnableArrayBoundsCheck\":true")]
        public void ExceptionSupportChoosesTheLoggerCatchingAndChecks(string mode, bool logger, string catching, string checks)
        {
            var build = ExampleBuild.Run($"{{ \"exceptionMode\": \"{mode}\" }}");

            Assert.Contains(catching, Emcc(build));
            // The exception mode also sets the null-check and bounds-check flags recorded in the
            // code file.
            Assert.Contains(checks, build.BuildText("ExampleGame.wasm"));
            var framework = build.BuildText("ExampleGame.framework.js");
            // Collects the offsets of these texts within the framework file, dropping any that are
            // absent.
            var order = new[] { "set by Config.jspre", "Module.preRun", "exceptions are disabled", "JS_Log", "Hello from Hello.jslib" }
                .Select(text => framework.IndexOf(text)).Where(index => index >= 0).ToArray();
            // When the mode expects a logger, one more of these texts must be present than
            // otherwise.
            Assert.Equal(logger ? 5 : 4, order.Length);
            // The found texts must appear in the listed order, so sorting their offsets must leave
            // them unchanged.
            Assert.Equal(order.Order(), order);
        }

        [Theory]
        [InlineData("NoGrowth", "-s MAXIMUM_MEMORY=33554432 -s ALLOW_MEMORY_GROWTH=0", null)]
        [InlineData("LinearGrowth", "-s MAXIMUM_MEMORY=2147418112 -s ALLOW_MEMORY_GROWTH=1", "-s MEMORY_GROWTH_LINEAR_STEP=16777216")]
        [InlineData("GeometricGrowth", "-s MAXIMUM_MEMORY=2147418112 -s ALLOW_MEMORY_GROWTH=1", "-s MEMORY_GROWTH_GEOMETRIC_STEP=0.2 -s MEMORY_GROWTH_GEOMETRIC_CAP=100663296")]
        public void MemoryGrowthModeGivesItsSettings(string mode, string maximum, string growth)
        {
            var emcc = Emcc(ExampleBuild.Run($"{{ \"memoryGrowthMode\": \"{mode}\" }}"));

            Assert.Contains("-s INITIAL_MEMORY=33554432 " + maximum, emcc);
            // Splits the command on " -s ", keeps the MEMORY_GROWTH_ settings and rejoins them.
            // NoGrowth therefore expects an empty string, and each growth mode exactly its own
            // settings; for example, LinearGrowth yields "-s MEMORY_GROWTH_LINEAR_STEP=16777216".
            Assert.Equal(growth ?? "", string.Join(" ", emcc.Split(" -s ").Where(setting => setting.StartsWith("MEMORY_GROWTH_")).Select(setting => "-s " + setting)));
        }

        [Fact]
        public void ThreadsAddTheWorkerAndTheMultithreadedModules()
        {
            var build = ExampleBuild.Run("{ \"threadsSupport\": true }");

            Assert.Contains("-pthread", Emcc(build));
            Assert.Contains("-s ENVIRONMENT=web,worker -lidbfs.js -s DEMANGLE_SUPPORT=1 -s PTHREAD_POOL_SIZE=8 -s PROXY_TO_PTHREAD=0", Emcc(build));
            // With threads, the default development build links the multithreaded development
            // modules.
            Assert.Contains("library of modules_development_mt\n", build.BuildText("ExampleGame.wasm"));
            Assert.Contains("importScripts", build.BuildText("ExampleGame.worker.js"));
            Assert.Contains("workerUrl: \"Build/ExampleGame.worker.js\"", build.BuildText("ExampleGame.loader.js"));
        }

        [Fact]
        public void AsmJsHasAMemoryFileAndNoWasm()
        {
            var build = ExampleBuild.Run("{ \"useWasm\": false }");

            Assert.Contains("--memory-init-file 1 ", Emcc(build));
            Assert.Contains("-s INITIAL_MEMORY=268435456 ", Emcc(build));
            Assert.Contains("--toolchain=\"Emscripten asmjs", build.BuildText("ExampleGame.mem"));
            // Without wasm no .wasm file is written, and the loader's code URL is just the Build
            // folder.
            Assert.False(File.Exists(build.BuildFile("ExampleGame.wasm")));
            Assert.Contains("codeUrl: \"Build/\"", build.BuildText("ExampleGame.loader.js"));
            Assert.Contains("useWasm: false", build.BuildText("ExampleGame.loader.js"));
        }

        [Theory]
        [InlineData("{}", true, "--memory-init-file 0 -O1 -g2", "modules_development")]
        [InlineData("{ \"optimizeForSize\": true, \"compressionFormat\": \"Disabled\" }", false, "-flto --memory-init-file 0 -Os -g0", "modules_optsize")]
        [InlineData("{ \"modulesDirectory\": \"lib/modules\" }", true, "--memory-init-file 0 -O1 -g2", "modules")]
        public void ModulesFolderFollowsTheBuildKind(string settings, bool development, string optimisation, string modules)
        {
            var build = ExampleBuild.Run(settings, development);

            Assert.StartsWith("// emcc " + optimisation, Emcc(build));
            var code = build.BuildText("ExampleGame.wasm");
            // The modules library line must come after the il2cpp line in the code file.
            Assert.True(code.IndexOf("il2cpp --platform=WebGL") < code.IndexOf($"library of {modules}\n"));
        }

        [Fact]
        public void AdditionalCppFilesAndLinkerArgumentsReachTheBuild()
        {
            var build = ExampleBuild.Run("{ \"emscriptenLinkerArgs\": \"-s EXTRA=1\" }",
                changeInput: input => input["Il2CppConfig"]["AdditionalCppFiles"] = new JsonArray("Assets/Plugins/Extra.cpp"));

            // Linker arguments are appended at the end of the emcc command.
            Assert.EndsWith(" -s EXTRA=1", Emcc(build));
            // The additional file appears as an absolute path inside the copied project, on its
            // own line with the WebGL define.
            Assert.Contains($"\n{build.Dir}/Assets/Plugins/Extra.cpp -DUNITY_WEBGL=1\n", build.BuildText("ExampleGame.wasm"));
        }

        [Fact]
        public void EmbeddedResourcesPackOnlyMachineConfig()
        {
            var data = ExampleBuild.Run("{ \"useEmbeddedResources\": true }").BuildText("ExampleGame.data");

            // Only machine.config is packed into the data file; etc/mono/config must be absent.
            Assert.Contains("Il2CppData/etc/mono/4.0/machine.config", data);
            Assert.Contains("Stand-in for Mono's machine.config", data);
            Assert.DoesNotContain("etc/mono/config", data);
        }
    }
}
