/*
 * Checks the output of an example WebGL player build: a missing template folder, the packed data
 * file, the jspre text in the framework script, the variables in the template and loader, and the
 * linker data and method map handed back to the editor. Most tests read one shared build made by
 * ExampleBuild.Run and held in a static field. The template test and the missing-template test
 * make builds of their own from JSON settings. Assertions compare the produced files with the
 * staged inputs under the example's folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace WebGLPlayerBuildProgram.Tests
{
    public class DevelopmentBuildTests
    {
        /// <summary>
        /// Static, so the class makes the example build once and every test that reads it sees the
        /// same output folder.
        /// </summary>
        static readonly ExampleBuild s_Example = ExampleBuild.Run();

        [Fact]
        public void MissingTemplateFolderIsPrintedWithExitCodeOne()
        {
            // The settings name a template folder that does not exist, so the build is expected to
            // end with exit code 1 and name that folder in its output.
            var build = new ExampleBuild("{ \"templatePath\": \"NoSuchTemplate\" }");

            Assert.Equal(1, build.ExitCode);
            Assert.Contains("NoSuchTemplate", build.Output);
        }

        [Fact]
        public void DataFilePacksTheStagedFilesAndStreamingAssetsAreCopied()
        {
            var entries = new Dictionary<string, byte[]>();
            using (var reader = new BinaryReader(File.OpenRead(s_Example.BuildFile("ExampleGame.data"))))
            {
                // The file starts with a 16-byte signature ending in a NUL, then a little-endian
                // uint32 giving the header's whole size, counted from the start of the file.
                Assert.Equal("UnityWebData1.0\0", Encoding.UTF8.GetString(reader.ReadBytes(16)));
                var headerSize = reader.ReadUInt32();
                // Each entry's data must start where the one before it ended, and the first right
                // after the header: a header of 100 with lengths 10 and 20 gives offsets 100 and
                // 110 and an end at 130.
                var nextOffset = headerSize;
                while (reader.BaseStream.Position < headerSize)
                {
                    // Each header entry is an offset, a length and a name length, all uint32,
                    // followed by the UTF-8 name bytes.
                    var offset = reader.ReadUInt32();
                    var length = reader.ReadUInt32();
                    var name = Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32()));
                    Assert.Equal(nextOffset, offset);
                    nextOffset += length;
                    // The header position is saved so the entry's bytes can be read at their
                    // offset before returning to read the next entry.
                    var header = reader.BaseStream.Position;
                    reader.BaseStream.Position = offset;
                    entries[name] = reader.ReadBytes((int)length);
                    reader.BaseStream.Position = header;
                }
                // The entries must cover the file to its end, with no gap and no trailing bytes.
                Assert.Equal(reader.BaseStream.Length, nextOffset);
            }

            // Exactly these four entries are expected, sorted ordinally so that culture plays no
            // part; StreamingAssets is not among them, because it is copied beside the build, as
            // the last check shows.
            Assert.Equal(new[] { "Data/Resources/unity_builtin_extra", "Il2CppData/Metadata/global-metadata.dat", "Resources/unity_default_resources", "data.unity3d" },
                entries.Keys.Order(StringComparer.Ordinal));
            Assert.Equal(File.ReadAllBytes($"{s_Example.Dir}/StagingArea/Data/data.unity3d"), entries["data.unity3d"]);
            Assert.Equal(File.ReadAllBytes($"{s_Example.Dir}/StagingArea/Data/Resources/unity_builtin_extra"), entries["Data/Resources/unity_builtin_extra"]);
            Assert.Equal(s_Example.Text("StagingArea/Data/StreamingAssets/readme.txt"), s_Example.Text("Builds/ExampleGame/StreamingAssets/readme.txt"));
        }

        [Fact]
        public void JspreTextStandsWhereThePlaceholderWas()
        {
            var framework = s_Example.BuildText("ExampleGame.framework.js");

            Assert.DoesNotContain("USER_JSPRE_PLACEHOLDER", framework);
            // The expected text holds $&, ${} and backslashes; a regex replacement would treat
            // these as substitution tokens, so the check proves they arrive unchanged.
            Assert.Contains("\n// Runs before the framework starts.\nModule.exampleSetting = \"set by Config.jspre\";\n" +
                @"Module.escapeRegExp = function (text) { return text.replace(/[.*+?^${}()|[\]\\]/g, ""\\$&""); }" + "\n", framework);
        }

        [Fact]
        public void LoaderAndTemplateGetTheBuildsVariables()
        {
            var build = ExampleBuild.Run(
                "{ \"templatePath\": \"%PWD%/Template\", \"backgroundImage\": \"Assets/background.png\", \"templateCustomKeys\": [{ \"key\": \"GREETING\", \"value\": \"Hi 'there'\" }] }",
                prepare: dir =>
                {
                    Directory.CreateDirectory($"{dir}/Template/Data");
                    // WIDTH * 2 is expected to give 1920 below, so the example's width is 960.
                    File.WriteAllText($"{dir}/Template/index.html", "{{{ PRODUCT_NAME }}}|{{{ LOADER_FILENAME }}}|{{{ GREETING }}}|{{{ WIDTH * 2 }}}|{{{ BACKGROUND_FILENAME }}}");
                    File.WriteAllText($"{dir}/Template/index.html.meta", "guid: 1");
                    File.WriteAllText($"{dir}/Template/thumbnail.png", "png");
                    File.WriteAllText($"{dir}/Template/Data/logo.svg", "<svg>{{{ PRODUCT_NAME }}}</svg>");
                    File.WriteAllText($"{dir}/Assets/background.png", "background");
                });

            // The top-level index.html has its variables filled in, but logo.svg under Data is
            // copied with its braces untouched, and the .meta and thumbnail files are not copied
            // at all.
            Assert.Equal("Example Game|ExampleGame.loader.js|Hi 'there'|1920|background.png", build.Text("Builds/ExampleGame/index.html"));
            Assert.Equal("<svg>{{{ PRODUCT_NAME }}}</svg>", build.Text("Builds/ExampleGame/Data/logo.svg"));
            Assert.False(File.Exists($"{build.Dir}/Builds/ExampleGame/index.html.meta"));
            Assert.False(File.Exists($"{build.Dir}/Builds/ExampleGame/thumbnail.png"));
            // The background image lands in the build folder under its own file name, the name
            // that BACKGROUND_FILENAME gives.
            Assert.Equal("background", build.BuildText("background.png"));
            var loader = build.BuildText("ExampleGame.loader.js");
            Assert.Contains("dataUrl: \"Build/ExampleGame.data\"", loader);
            Assert.Contains("// Compressed files", loader);
        }

        [Fact]
        public void LinkerDataAndMethodMapReachTheEditor()
        {
            var linkerData = JsonNode.Parse(s_Example.Text("Temp/EditorBuildOutput/UnityLinkerToEditorData.json"));

            Assert.Equal("EmscriptenJavaScript", (string)linkerData["LinkerArchitecture"]);
            Assert.True((bool)linkerData["SupportsEngineStripping"]);
            Assert.EndsWith("/Variations/development", (string)linkerData["BaseLibDir"]);
            // The method map is written only when the conversion settings turn EmitMethodMap on,
            // so its presence shows that the development build enables it.
            Assert.True(File.Exists($"{s_Example.Dir}/Temp/EditorBuildOutput/MethodMap.tsv"));
        }
    }
}
