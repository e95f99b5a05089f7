// Stand-in for BeeBuildProgramCommon, what the editor's build programs share: the input data that the editor hands
// over (one JSON file, a member per data type name), file helpers and the artifact folder policy.
namespace BeeBuildProgramCommon
{
    using System;
    using System.IO;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Bee.NativeProgramSupport;
    using Bee.Tools;
    using NiceIO;

    public class InputData
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        readonly JsonElement m_Data;

        // Environment variables such as %PWD% in the file are expanded.
        public InputData(string path)
        {
            m_Data = JsonDocument.Parse(Environment.ExpandEnvironmentVariables(File.ReadAllText(path))).RootElement;
        }

        public T Get<T>() => m_Data.GetProperty(typeof(T).Name).Deserialize<T>(s_Options);
    }

    public class BuildProgramContext
    {
        public readonly InputData InputData;

        public BuildProgramContext(string inputDataPath)
        {
            InputData = new InputData(inputDataPath);
        }
    }

    public static class FilesHelper
    {
        public const string CopyCommand = "cp";
        public const string ChangeWorkingDirCommand = "cd";

        public static NPath SetupCopyFile(NPath destination, NPath source) => CopyTool.Instance().Setup(destination, source);
    }

    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public ShortPathArtifactLocationPolicy(NPath artifacts, NativeProgram program, NativeProgramConfiguration configuration)
        {
            ArtifactsFolder = $"{artifacts}/{program.Name}/{configuration.CodeGen}";
        }
    }
}
