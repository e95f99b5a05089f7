// Stand-in for a pre-js file of the WebGL player.
Module.preRun = Module.preRun || [];
