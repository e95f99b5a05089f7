// Runs before the framework starts.
Module.exampleSetting = "set by Config.jspre";
Module.escapeRegExp = function (text) { return text.replace(/[.*+?^${}()|[\]\\]/g, "\\$&"); };
