// Does the game's part for the mod: makes a small world with a hill, loads the mod from its
// manifest.json, runs its lifecycle for a few frames and disposes it.
using System;
using System.Linq;
using System.Reflection;
using Mafi;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using UnityEngine;

var world = new GameWorld(32, 32, groundHeight: 2);
world.RaiseHill(8, 0, 14, 31, height: 8);

string modFolder = Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
    .First(a => a.Key == "ModFolder").Value;
Console.WriteLine("Loading the mod from " + modFolder);
IMod mod = ModLoader.Load(modFolder);
Console.WriteLine($"Loaded {mod.Manifest.DisplayName} ({mod.Manifest.Id} {mod.Manifest.Version})");

mod.RegisterPrototypes(new ProtoRegistrator());
mod.RegisterDependencies(new DependencyResolverBuilder(), world.ProtosDb, gameWasLoaded: false);
mod.EarlyInit(world.Resolver);
mod.Initialize(world.Resolver, isClient: true);
for (int frame = 0; frame < 3; frame++)
    EngineFrame.Step();

Console.WriteLine("Log:");
foreach (string line in Log.Lines)
    Console.WriteLine("  " + line);
Console.WriteLine("Toolbar buttons:");
foreach (var button in world.Toolbar.Buttons)
    Console.WriteLine("  " + button.Text);

((IDisposable)mod).Dispose();
Console.WriteLine($"Disposed; toolbar buttons left: {world.Toolbar.Buttons.Count()}");
