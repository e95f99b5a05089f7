// Stand-in for the preprocessor of the WebGL support folder: node Preprocess.js NAME=value...
// Each argument sets a variable to a JavaScript value; each {{{ expression }}} of locals.inputPath is replaced with its
// value, and when locals.minifyOutput is true comment and blank lines are dropped. The result goes to locals.outputPath.
var fs = require("fs");
var vm = require("vm");

var context = vm.createContext({ locals: {} });
process.argv.slice(2).forEach(function (argument) { vm.runInContext(argument, context); });

var locals = context.locals;
var output = fs.readFileSync(locals.inputPath, "utf8").replace(/\{\{\{([\s\S]*?)\}\}\}/g, function (match, expression) {
    return vm.runInContext(expression, context);
});
if (locals.minifyOutput)
    output = output.split("\n").filter(function (line) { line = line.trim(); return line && !line.startsWith("//"); }).join("\n");
fs.writeFileSync(locals.outputPath, output);
