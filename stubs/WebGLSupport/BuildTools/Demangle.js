// Stand-in for the demangler of the WebGL support folder: node Demangle.js SYMBOLS_JSON rewrites the file in place,
// demangling plain nested names (_ZN3Foo3barEv is Foo::bar()) and leaving the rest as they are.
var fs = require("fs");

var file = process.argv[2];
fs.writeFileSync(file, fs.readFileSync(file, "utf8").replace(/"_ZN(\w+?)Ev"/g, function (match, nested) {
    var names = [];
    for (var length; (length = /^\d+/.exec(nested)); nested = nested.slice(length[0].length + +length[0]))
        names.push(nested.substr(length[0].length, +length[0]));
    return nested ? match : '"' + names.join("::") + '()"';
}));
