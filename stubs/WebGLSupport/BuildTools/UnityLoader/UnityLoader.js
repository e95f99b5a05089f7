// Stand-in for the WebGL loader: starts the build from the files that the build program named.
function createUnityInstance(canvas, config) {
  // Compressed files that the server does not mark are decompressed here.
  var decompressionFallback = "{{{ DECOMPRESSION_FALLBACK }}}";
  var build = {
    dataUrl: "Build/{{{ DATA_FILENAME }}}",
    frameworkUrl: "Build/{{{ FRAMEWORK_FILENAME }}}",
    codeUrl: "Build/{{{ CODE_FILENAME }}}",
    workerUrl: "Build/{{{ WORKER_FILENAME }}}",
    symbolsUrl: "Build/{{{ SYMBOLS_FILENAME }}}",
    useWasm: {{{ USE_WASM }}},
    useThreads: {{{ USE_THREADS }}},
  };
  return unityFramework({ canvas: canvas, config: config, build: build, decompressionFallback: decompressionFallback });
}
