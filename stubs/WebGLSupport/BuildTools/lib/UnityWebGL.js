// Stand-in for a JavaScript library of the WebGL player.
mergeInto(LibraryManager.library, { JS_Log: function (message) { console.log(UTF8ToString(message)); } });
