// Runs before the framework starts.
Module.exampleSetting = "set by Config.jspre";
