/*
 * Converts a minification map of "key:value" lines into a JSON object that maps each key to its
 * value, with entries ordered by value. A missing map file produces an empty object. Setup
 * registers Run as a build action from the map path to the output path.
 */
namespace WebGLPlayerBuildProgram
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Bee.Core;
    using NiceIO;

    class MinificationMapExtractor
    {
        const string EscapedUTF8CharacterPattern = @"\\([a-fA-F0-9]{2})";
        const string EscapedUTF8CharacterReplacement = @"\u00$1";

        static Dictionary<string, string> ReadMinificationMap(NPath mapPath)
        {
            var symbolMap = new Dictionary<string, string>();
            if (mapPath.FileExists())
            {
                foreach (var line in mapPath.ReadAllLines())
                {
                    // Only the first two colon-separated parts are used. A later duplicate key
                    // overwrites an earlier one, and a line without ':' makes split[1] throw.
                    var split = line.Split(':');
                    symbolMap[split[0]] = split[1];
                }
            }

            return symbolMap;
        }

        static string escapeFunctionName(string functionName)
        {
            return Regex.Replace(functionName, EscapedUTF8CharacterPattern, EscapedUTF8CharacterReplacement);
        }

        static void Run(CSharpActionContext context)
        {
            var symbols = ReadMinificationMap(context.Inputs[0]).ToList();
            symbols.Sort((a, b) => string.Compare(a.Value, b.Value));

            using (var file = new StreamWriter(context.Targets[0].ToString()))
            {
                file.Write("{");
                bool first = true;
                foreach (var symbol in symbols)
                {
                    // A comma precedes every entry except the first. Keys are written as they are,
                    // and only values go through escaping.
                    file.Write($"{(first ? "" : ",")}\n \"{symbol.Key}\": \"{escapeFunctionName(symbol.Value)}\"");
                    first = false;
                }

                file.Write("\n}");
            }
        }

        public static NPath Setup(NPath symbolsPath, NPath outputPath)
        {
            var backend = Backend.Current;
            var action = new CSharpActionArgs
            {
                Name = "MinificationMapExtractor",
                DisplayName = "Converting minification map",
                Outputs =
                {
                    outputPath
                },
                Inputs =
                {
                    symbolsPath
                },
                Method = Run
            };

            backend.AddCSharpAction(action);

            return outputPath;
        }
    }
}
