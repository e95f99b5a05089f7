/*
 * Checks release builds of the example project. The tests check that Brotli and gzip files
 * decompress to the linked artifacts, that gzip files carry the marker comment, that hash-named
 * files match what the loader references, and that the symbols file is ordered and demangled. One
 * Brotli build is created once through a static field and shared by several tests, while other
 * tests run their own builds. The last test runs GzipMarker inside the test process on hand-made
 * gzip headers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bee.Core;
using NiceIO;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    public class ReleaseBuildTests
    {
        const string Artifacts = "Library/Bee/artifacts/WebGL";
        /// <summary>
        /// The order matches the data, framework and wasm names that the tests pair with it through
        /// Zip.
        /// </summary>
        static readonly string[] s_Uncompressed = { $"{Artifacts}/webgl.data", $"{Artifacts}/build/Release/build.framework.js", $"{Artifacts}/build/Release/build.wasm" };

        // Brotli, with minified symbols and two plugin libraries whose names the symbols file shows.
        static readonly ExampleBuild s_Brotli = ExampleBuild.Run("{ \"debugSymbolMode\": \"Minified\" }", false,
            input =>
            {
                // Adds a C++ mangled name and a non-ASCII name, so the symbols test can see both
                // demangling and escaping.
                input["PluginsData"]["Plugins"].AsArray().Add(JsonNode.Parse("{ \"AssetPath\": \"Assets/Plugins/_ZN4Game4mainEv.a\" }"));
                input["PluginsData"]["Plugins"].AsArray().Add(JsonNode.Parse("{ \"AssetPath\": \"Assets/Plugins/café.a\" }"));
            },
            dir =>
            {
                // The plugin files must exist in the copied project before the build runs.
                File.WriteAllText($"{dir}/Assets/Plugins/_ZN4Game4mainEv.a", "main");
                File.WriteAllText($"{dir}/Assets/Plugins/café.a", "cafe");
            });

        /// <summary>
        /// Reads the whole stream into memory, then disposes it, which with default settings also
        /// closes the file underneath.
        /// </summary>
        static byte[] Decompress(Stream stream)
        {
            var output = new MemoryStream();
            using (stream)
                stream.CopyTo(output);
            return output.ToArray();
        }

        [Fact]
        public void BrotliFilesDecompressToTheLinkedFiles()
        {
            foreach (var (compressed, uncompressed) in new[] { "ExampleGame.data.br", "ExampleGame.framework.js.br", "ExampleGame.wasm.br" }.Zip(s_Uncompressed))
                Assert.Equal(File.ReadAllBytes($"{s_Brotli.Dir}/{uncompressed}"),
                    Decompress(new BrotliStream(File.OpenRead(s_Brotli.BuildFile(compressed)), CompressionMode.Decompress)));
        }

        [Fact]
        public void GzipFilesCarryTheCommentAndTheContent()
        {
            var build = ExampleBuild.Run("{ \"compressionFormat\": \"Gzip\" }", false);

            foreach (var (compressed, uncompressed) in new[] { "ExampleGame.data.gz", "ExampleGame.framework.js.gz", "ExampleGame.wasm.gz" }.Zip(s_Uncompressed))
            {
                var bytes = File.ReadAllBytes(build.BuildFile(compressed));
                // Byte 3 of a gzip header is the flag byte. 0x10 alone means a comment with no
                // extra field or name, so the comment starts right after the 10-byte fixed header.
                Assert.Equal(0x10, bytes[3]);
                // The comment is 35 bytes: the 34-character text plus its terminating zero.
                Assert.Equal("UnityWeb Compressed Content (gzip)\0", Encoding.UTF8.GetString(bytes, 10, 35));
                Assert.Equal(File.ReadAllBytes($"{build.Dir}/{uncompressed}"), Decompress(new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)));
            }
        }

        [Fact]
        public void FileNamesFollowTheFallbackAndHashSettings()
        {
            var build = ExampleBuild.Run("{ \"compressionFormat\": \"Gzip\", \"decompressionFallback\": true, \"nameFilesAsHashes\": true, \"threadsSupport\": true }", false);

            var names = Directory.GetFiles($"{build.Dir}/Builds/ExampleGame/Build").Select(Path.GetFileName).Where(name => name != "ExampleGame.loader.js").ToArray();
            // Every name must be 32 hex digits, an extension and .unityweb. With threadsSupport
            // the worker adds a second js file, so the sorted extensions are data, js, js, wasm.
            Assert.Equal(new[] { "data", "js", "js", "wasm" }, names.Select(name => Regex.Match(name, @"^[0-9a-f]{32}\.(\w+)\.unityweb$").Groups[1].Value).Order());
            var loader = build.BuildText("ExampleGame.loader.js");
            foreach (var name in names)
                Assert.Contains($"\"Build/{name}\"", loader);
            Assert.Contains("decompressionFallback = \"Gzip\"", loader);
            // The loader in this build must contain no "// " sequence at all.
            Assert.DoesNotContain("// ", loader);
        }

        [Fact]
        public void SymbolsAreSortedEscapedAndDemangled()
        {
            var json = Encoding.UTF8.GetString(Decompress(new BrotliStream(File.OpenRead(s_Brotli.BuildFile("ExampleGame.symbols.json.br")), CompressionMode.Decompress)));

            // Gives each plugin name's expected form: the mangled C++ name becomes Game::main(),
            // and the escaped UTF-8 bytes of é become one character per byte rather than a decoded
            // é.
            var original = new[] { "GameAssembly", "libUnityModules", "_ZN4Game4mainEv", @"caf\c3\a9" };
            var demangled = new[] { "GameAssembly", "libUnityModules", "Game::main()", "caf\u00c3\u00a9" };
            // Entries must appear sorted by original name under the current culture. Each is keyed
            // by its position in these arrays and valued with the demangled name.
            var expected = Enumerable.Range(0, 4).OrderBy(index => original[index], StringComparer.CurrentCulture).Select(index => $"{index}={demangled[index]}");
            Assert.Equal(expected, JsonDocument.Parse(json).RootElement.EnumerateObject().Select(entry => $"{entry.Name}={entry.Value.GetString()}"));
            Assert.Contains(@"""caf\u00c3\u00a9""", json);
            Assert.Contains("symbolsUrl: \"Build/ExampleGame.symbols.json.br\"", s_Brotli.BuildText("ExampleGame.loader.js"));
        }

        // GzipMarker's rules on headers that SevenZip does not write, tried in this process.
        [Fact]
        public void GzipMarkerKeepsExtraDataAndNameAndReplacesTheComment()
        {
            var content = Encoding.UTF8.GetBytes("content");
            var plain = new MemoryStream();
            using (var gzip = new GZipStream(plain, CompressionLevel.Optimal))
                gzip.Write(content);
            // Drops the 10-byte fixed header that GZipStream wrote, keeping the deflate data and
            // trailer so Mark can put its own header before them.
            var deflated = plain.ToArray().Skip(10).ToArray();

            var dir = Directory.CreateTempSubdirectory("gzip-marker-").FullName;
            byte[] Mark(string name, byte flags, string fields)
            {
                // Keeps ID1, ID2 and the method byte, sets the flag byte, and zeroes the time,
                // extra-flags and OS bytes. It then appends the optional fields encoded as
                // Latin-1, so each char becomes exactly one byte.
                var input = plain.ToArray().Take(3).Append(flags).Concat(new byte[6]).Concat(Encoding.Latin1.GetBytes(fields)).Concat(deflated).ToArray();
                File.WriteAllBytes($"{dir}/{name}", input);
                GzipMarker.Setup($"{dir}/{name}", $"{dir}/{name}.marked");
                // The marked file is read only after the backend has built it as a target.
                Backend.Current.Build(new NPath[] { $"{dir}/{name}.marked" });
                return File.ReadAllBytes($"{dir}/{name}.marked");
            }

            const string comment = "UnityWeb Compressed Content (gzip)\0";
            // Flags 0x04, 0x08 and 0x10 ask for extra data, a name and a comment. The extra field
            // has little-endian length 2, followed by X and a zero.
            var marked = Mark("all", 0x04 | 0x08 | 0x10, "\u0002\0X\0name\0old comment\0");
            // Marking keeps the flags as they were: 0x04|0x08|0x10 = 0x1c.
            Assert.Equal(0x1c, marked[3]);
            // The 9 bytes of extra field and name stay untouched, and the old comment is replaced
            // by the marker.
            Assert.Equal("\u0002\0X\0name\0" + comment, Encoding.Latin1.GetString(marked, 10, 9 + comment.Length));
            Assert.Equal(content, Decompress(new GZipStream(new MemoryStream(marked), CompressionMode.Decompress)));

            // An extra-field length of 255 runs past the few bytes that follow it, so marking must
            // fail with this message.
            var error = Assert.Throws<InvalidDataException>(() => Mark("truncated", 0x04, "\u00ff\0XY"));
            Assert.Equal($"Cannot add gzip comment to {dir}/truncated. Unexpected gzip file format.", error.Message);
        }
    }
}
