/*
 * Declares plain data only: five enums of WebGL build choices, a key/value pair type and a
 * settings class made only of public fields. Nothing here reads, checks or defaults a value. An
 * unset field therefore keeps the C# default: null for strings and arrays, 0 or false for numbers
 * and flags, and the first listed member for an enum.
 */
namespace WebGLPlayerBuildProgram.Data
{
    public enum WebGLExceptionSupport
    {
        /// <summary>
        /// Members take implicit values 0 to 3 in declaration order, so an unset exceptionMode
        /// field reads as None.
        /// </summary>
        None,
        ExplicitlyThrownExceptionsOnly,
        FullWithoutStacktrace,
        FullWithStacktrace
    }

    public enum WebGLDebugSymbolMode
    {
        Off,
        Minified,
        Legacy
    }

    public enum WebGLMemoryGrowthMode
    {
        NoGrowth,
        LinearGrowth,
        GeometricGrowth
    }

    public enum WebGLCompressionFormat
    {
        Brotli,
        Gzip,
        Disabled
    }

    public enum WebGLPowerPreference
    {
        Default,
        LowPower,
        HighPerformance
    }

    public class WebGLTemplateCustomKey
    {
        public string key;
        public string value;
    }

    // The WebGL player settings that the editor hands the build program.
    public class WebGLPlayerBuildConfig
    {
        public string templatePath;
        public string backgroundImage;
        public string bundleVersion;
        public int defaultWebScreenWidth;
        public int defaultWebScreenHeight;
        public string splashScreenStyle;
        public string backgroundColor;
        /// <summary>
        /// Can be null or empty. Nothing here stops two entries from sharing the same key.
        /// </summary>
        public WebGLTemplateCustomKey[] templateCustomKeys;

        public bool useWasm;
        public bool threadsSupport;
        public bool useEmbeddedResources;
        public string modulesDirectory;
        public bool optimizeForSize;
        public bool optimizeForSpeed;
        public WebGLExceptionSupport exceptionMode;
        public WebGLDebugSymbolMode debugSymbolMode;
        public string emscriptenLinkerArgs;

        public int initialMemorySize;
        public int totalMemory;
        public int maximumMemorySize;
        public WebGLMemoryGrowthMode memoryGrowthMode;
        public int linearMemoryGrowthStep;
        /// <summary>
        /// This is the only float among the memory settings. The other memory fields are ints.
        /// </summary>
        public float geometricMemoryGrowthStep;
        public int memoryGeometricGrowthCap;

        public WebGLCompressionFormat compressionFormat;
        public bool decompressionFallback;
        public bool nameFilesAsHashes;

        public bool useWebGL10;
        public bool useWebGL20;
        public WebGLPowerPreference powerPreference;
        public bool dataCaching;
        public bool showDiagnostics;
        public bool isTestRun;
    }
}
