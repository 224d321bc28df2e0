// The start: plays BepInEx's part (the config folder, the list of loaded plug-ins, loading the
// plug-in's DLL) and the game's (a player who puts on a suit). The first argument names the suit.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

string suit = args.Length > 0 ? args[0] : "Coco";

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
foreach (string guid in new[] { "meow.ModelReplacementAPI", "x753.More_Suits" })
    Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, guid, "1.0.0") };
Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "CocoSuit.dll"));
