/*
 * Builds the example project in a fresh temporary folder for each instance. The constructor copies
 * the project's files, rewrites BuildInput.json from the given settings and callbacks, runs the
 * compiled build program under dotnet, and records its exit code and combined output. Run wraps
 * the constructor and asserts that the build succeeded. The path helpers read files from the
 * finished build.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    // Copies the example project to a temporary folder, changes its input data (the WebGL settings given as JSON, the
    // kind of build, and what changeInput does), and builds it as the README does: the built program as a child
    // process, with the stand-in libraries' folder as its first argument.
    class ExampleBuild
    {
        /// <summary>
        /// Walks up from the test binaries' folder until it finds stubs/ExampleProject, which marks
        /// the repository root.
        /// </summary>
        static readonly string s_Repo = FindRepo(AppContext.BaseDirectory);
        /// <summary>
        /// The test project's output subpath. It is reused below to locate the build program and
        /// the libraries, so those must be built into the same configuration subpath.
        /// </summary>
        static readonly string s_OutputDir = Path.GetRelativePath($"{s_Repo}/tests/WebGLPlayerBuildProgram.Tests", AppContext.BaseDirectory);

        /// <summary>
        /// Each instance gets its own new folder, so builds never share files; nothing here removes
        /// the folder afterwards.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("webgl-build-").FullName;
        public readonly int ExitCode;
        public readonly string Output;

        public ExampleBuild(string settings = "{}", bool development = true, Action<JsonNode> changeInput = null, Action<string> prepare = null)
        {
            var example = $"{s_Repo}/stubs/ExampleProject";
            foreach (var file in new[] { "StagingArea", "Assets" }.SelectMany(dir => Directory.GetFiles($"{example}/{dir}", "*", SearchOption.AllDirectories)))
            {
                var copy = $"{Dir}/{Path.GetRelativePath(example, file)}";
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }

            // Paths in the template are relative to the example project. The copy lives elsewhere,
            // so they are made absolute under the repository's stubs folder.
            var input = JsonNode.Parse(File.ReadAllText($"{example}/BuildInput.json").Replace("%PWD%/..", $"{s_Repo}/stubs"));
            input["PlayerBuildConfig"]["Development"] = development;
            // Each top-level key of settings overwrites one WebGLPlayerBuildConfig entry.
            // DeepClone is needed because a JsonNode already owned by the parsed settings cannot
            // be attached to a second parent.
            foreach (var (key, value) in JsonNode.Parse(settings).AsObject())
                input["WebGLPlayerBuildConfig"][key] = value.DeepClone();
            // changeInput runs after the settings merge, so it sees those values and can override
            // them.
            changeInput?.Invoke(input);
            File.WriteAllText($"{Dir}/BuildInput.json", input.ToJsonString());
            // prepare runs after BuildInput.json is written and is given the build folder, so it
            // can add files that the input refers to.
            prepare?.Invoke(Dir);

            var program = $"{s_Repo}/src/PlayerBuildPrograms/WebGLPlayerBuildProgram/WebGLPlayerBuildProgram/{s_OutputDir}/WebGLPlayerBuildProgram.dll";
            var process = Process.Start(new ProcessStartInfo("dotnet", new[] { program, $"{s_Repo}/stubs/BuildLibraries/{s_OutputDir}", "BuildInput.json" })
            {
                WorkingDirectory = Dir,
                Environment = { ["PWD"] = Dir },
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Stderr is drained asynchronously while stdout is read, so the child cannot block on
            // a full stderr pipe. The resulting Output holds all of stdout before all of stderr.
            var error = process.StandardError.ReadToEndAsync();
            Output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            ExitCode = process.ExitCode;
        }

        // Builds and checks that the build succeeded.
        public static ExampleBuild Run(string settings = "{}", bool development = true, Action<JsonNode> changeInput = null, Action<string> prepare = null)
        {
            var build = new ExampleBuild(settings, development, changeInput, prepare);
            // The build's output becomes the failure message.
            Assert.True(build.ExitCode == 0, build.Output);
            return build;
        }

        public string BuildFile(string name) => $"{Dir}/Builds/ExampleGame/Build/{name}";
        public string BuildText(string name) => File.ReadAllText(BuildFile(name));
        public string Text(string path) => File.ReadAllText($"{Dir}/{path}");

        static string FindRepo(string dir) => Directory.Exists($"{dir}/stubs/ExampleProject") ? dir : FindRepo(Path.GetDirectoryName(dir));
    }
}
