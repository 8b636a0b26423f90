-- Stand-in for the Lightroom plugin that the program bundles: the real plugin (Lua, run by Lightroom) is not in this repository.
return {
  LrSdkVersion = 6.0,
  LrToolkitIdentifier = "plugin.autoexport.standin",
  LrPluginName = "Auto Export (stand-in)",
  VERSION = { major = 1, minor = 0, revision = 0, build = 1 },
}
