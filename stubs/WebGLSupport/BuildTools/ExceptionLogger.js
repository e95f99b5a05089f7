// Stand-in for the exception logger that is linked when the build catches no exceptions.
Module.onAbort = function (what) { console.error("An exception was thrown, but exceptions are disabled: " + what); };
