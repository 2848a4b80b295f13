using System;
using System.Linq;
using Mafi;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;

// Harmony patches and the mod's state are global, so tests never run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PipeTerrainIgnoreMod.Tests
{
    /// <summary>
    /// Does the game's part, as the example does: a 32 by 32 world at ground height 2 with a hill
    /// of height 8 over x 8..14, and the mod loaded from its manifest.json beside the tests and
    /// taken through its lifecycle.
    /// </summary>
    internal sealed class ModHost : IDisposable
    {
        public ModHost(bool isClient = true)
        {
            World = new GameWorld(32, 32, groundHeight: 2);
            World.RaiseHill(8, 0, 14, 31, height: 8);
            Mod = ModLoader.Load(AppContext.BaseDirectory);
            Mod.RegisterPrototypes(new ProtoRegistrator());
            Mod.RegisterDependencies(new DependencyResolverBuilder(), World.ProtosDb, gameWasLoaded: false);
            Mod.EarlyInit(World.Resolver);
            Mod.Initialize(World.Resolver, isClient);
        }

        public GameWorld World { get; }
        public IMod Mod { get; }

        /// <summary>The open dialog, if any.</summary>
        public Window Dialog => World.UiRoot.FindAll<Window>().SingleOrDefault();

        /// <summary>The engine's objects with this name, such as the mod's see-through copies.</summary>
        public static GameObject[] Named(string name) =>
            UnityEngine.Object.FindObjectsOfType<GameObject>().Where(g => g.name == name).ToArray();

        public void Choose(string button) => Dialog.FindAll<ButtonText>().Single(b => b.Text == button).Click();

        /// <summary>Disposes the mod, then clears the engine's objects as a new game would.</summary>
        public void Dispose()
        {
            ((IDisposable)Mod).Dispose();
            foreach (GameObject gameObject in UnityEngine.Object.FindObjectsOfType<GameObject>())
                UnityEngine.Object.DestroyImmediate(gameObject);
        }
    }
}
