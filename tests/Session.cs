using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

// Harmony patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MorePlayers.Tests
{
    // One game session: what it printed, and the objects it made, destroyed at its end.
    public abstract class Session : IDisposable
    {
        private readonly List<GameObject> _scene = new();
        protected readonly StringWriter Output = new();

        protected Session(string settingsFolder)
        {
            if (Directory.Exists(settingsFolder)) Directory.Delete(settingsFolder, true);
            Console.SetOut(Output);
        }

        protected T Add<T>() where T : Component, new()
        {
            var gameObject = new GameObject(typeof(T).Name);
            _scene.Add(gameObject);
            return gameObject.AddComponent<T>();
        }

        public virtual void Dispose()
        {
            foreach (var gameObject in _scene) UnityEngine.Object.Destroy(gameObject);
        }
    }
}
