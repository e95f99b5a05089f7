mergeInto(LibraryManager.library, { Hello: function () { console.log("Hello from Hello.jslib"); } });
