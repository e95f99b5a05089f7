// Example plugin: a JavaScript library linked into the player.
mergeInto(LibraryManager.library, { Hello: function () { console.log("Hello from Hello.jslib"); } });
