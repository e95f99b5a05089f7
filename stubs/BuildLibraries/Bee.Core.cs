// Stand-in for Bee.Core, the editor's build system: records the actions that the build program sets up, then runs
// those that make the requested files, each once, after the actions that make its inputs.
namespace Bee.Core
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using NiceIO;

    public enum DependencyKind
    {
        OrderOnly
    }

    public class ActionArgs
    {
        public string Name;
        public string DisplayName;
        public List<NPath> Outputs = new List<NPath>();
        public List<NPath> Inputs = new List<NPath>();
    }

    public class CSharpActionArgs : ActionArgs
    {
        public Action<CSharpActionContext> Method;
    }

    public class CSharpActionArgs<T> : ActionArgs
    {
        public Action<CSharpActionContext, T> Method;
        public T Argument;
    }

    public class ShellCommandArgs : ActionArgs
    {
        public string Command;
        public List<string> Arguments = new List<string>();
    }

    public class CSharpActionContext
    {
        public List<NPath> Targets;
        public List<NPath> Inputs;
    }

    public class Backend
    {
        class Node
        {
            public ActionArgs Args;
            public Action<CSharpActionContext> Run;
            public bool Started;
        }

        readonly Dictionary<string, Node> m_Producers = new Dictionary<string, Node>();

        public static Backend Current { get; } = new Backend();

        static string Key(NPath path) => Path.GetFullPath(path.ToString());

        void Add(ActionArgs args, Action<CSharpActionContext> run)
        {
            var node = new Node { Args = args, Run = run };
            foreach (var output in args.Outputs)
                m_Producers[Key(output)] = node;
        }

        public void AddCSharpAction(CSharpActionArgs args) => Add(args, args.Method);

        public void AddCSharpAction<T>(CSharpActionArgs<T> args) => Add(args, context => args.Method(context, args.Argument));

        public void AddShellCommandAction(ShellCommandArgs args) =>
            Add(args, context => RunShell(args.Name, $"{args.Command} {string.Join(" ", args.Arguments)}", true));

        public void AddAction(string name, NPath[] targetFiles, NPath[] inputs, string executableStringFile, string[] arguments,
            bool allowUnexpectedOutput, bool supportsResponseFile, string responseFileSeparator,
            Dictionary<string, string> envVars, NPath[] inputDependencies)
        {
            var args = new ActionArgs { Name = name, Outputs = { targetFiles }, Inputs = { inputs } };
            Add(args, context => RunShell(name, $"{executableStringFile} {string.Join(" ", arguments)}", allowUnexpectedOutput));
        }

        public void AddDependency(NPath target, IEnumerable<NPath> dependencies, DependencyKind kind)
        {
            m_Producers[Key(target)].Args.Inputs.AddRange(dependencies);
        }

        static void RunShell(string name, string command, bool allowUnexpectedOutput)
        {
            var process = Process.Start(new ProcessStartInfo("/bin/sh", new[] { "-c", command })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            if (process.ExitCode != 0 || (!allowUnexpectedOutput && output.Length != 0))
                throw new Exception($"{name} failed (exit code {process.ExitCode}): {command}\n{output}");
        }

        public void Build(IEnumerable<NPath> targets)
        {
            foreach (var target in targets)
                Build(target);
        }

        void Build(NPath target)
        {
            // Each action runs at most once per process and always runs once reached, whatever
            // state its outputs are in on disk; Bee proper is incremental and skips actions whose
            // outputs are up to date.
            if (!m_Producers.TryGetValue(Key(target), out var node) || node.Started)
                return;
            node.Started = true;
            Build(node.Args.Inputs);
            foreach (var output in node.Args.Outputs)
                Directory.CreateDirectory(Path.GetDirectoryName(Key(output)));
            Console.WriteLine(node.Args.DisplayName ?? node.Args.Name);
            node.Run(new CSharpActionContext { Targets = node.Args.Outputs, Inputs = node.Args.Inputs });
        }
    }

    public class Architecture
    {
        public string Name;
    }

    public class EmscriptenArchitecture : Architecture
    {
        public static readonly EmscriptenArchitecture Wasm = new EmscriptenArchitecture { Name = "wasm" };
        public static readonly EmscriptenArchitecture AsmJs = new EmscriptenArchitecture { Name = "asmjs" };
    }

    public static class HostPlatform
    {
        public static bool IsLinux => OperatingSystem.IsLinux();
        public static bool IsOSX => OperatingSystem.IsMacOS();
        public static string Exe => OperatingSystem.IsWindows() ? ".exe" : "";

        public static string Pick(string linux, string osx, string windows) => IsLinux ? linux : IsOSX ? osx : windows;
    }
}
