/*
 * Builds a JavaScript file by replacing a placeholder assignment in a source script with the
 * joined text of the pre-plugin scripts. Setup records the source and plugin paths as inputs of a
 * build action and passes them to Run as strings inside Data. At build time Run reads the files,
 * joins the plugins and writes the result to the single target.
 */
namespace WebGLPlayerBuildProgram
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using Bee.Core;
    using Bee.Tools;
    using NiceIO;

    class FrameworkAssembler
    {
        struct Data
        {
            public bool threadsSupport;

            public string source;
            public string[] jsprePlugins;
        }

        static void Run(CSharpActionContext context, Data data)
        {
            var source = (NPath)data.source;

            var jsprePluginScriptContent = new StringBuilder();
            foreach (var jsprePlugin in data.jsprePlugins)
            {
                // Each plugin gets LF line endings, trimmed whitespace and no trailing semicolons,
                // and plugins are joined with ";\n". For example, "a();" and "b()" become
                // "a();\nb()".
                jsprePluginScriptContent.Append(jsprePluginScriptContent.Length != 0 ? ";\n" : "").Append(
                    jsprePlugin.ToNPath().ReadAllText().Replace("\r\n", "\n").Trim().TrimEnd(';'));
            }

            var content = source.ReadAllText();
            // Every match is replaced, with at most one whitespace character allowed on each side
            // of '='. With no plugins the placeholder becomes a bare newline. A match evaluator is
            // used, so "$" in plugin text is inserted literally rather than read as a
            // substitution.
            var fixedContent = Regex.Replace(
                content,
                @"Module\[""USER_JSPRE_PLACEHOLDER""\]\s?=\s?""USER_JSPRE_PLACEHOLDER"";",
                match => jsprePluginScriptContent + "\n"
            );

            context.Targets[0].WriteAllText(fixedContent);
        }

        public static NPath Setup(bool threadsSupport, NPath destination, NPath source, NPath[] jsprePlugins)
        {
            var inputs = new List<NPath> { source, jsprePlugins };
            var backend = Backend.Current;

            var action = new CSharpActionArgs<Data>
            {
                Name = "Merging JavaScript Code",
                Outputs =
                {
                    destination
                },
                Inputs =
                {
                    inputs
                },
                Method = Run,
                Argument = new Data
                {
                    threadsSupport = threadsSupport,
                    source = source.ToString(),
                    jsprePlugins = jsprePlugins.Select(p => p.ToString()).ToArray(),
                },
            };

            backend.AddCSharpAction(action);

            return destination;
        }
    }
}
