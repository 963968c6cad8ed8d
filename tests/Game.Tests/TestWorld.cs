using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Game.Tests
{
    /// <summary>Shared scene pieces for the tests: the repo's files, serialized fields, ground and characters.</summary>
    public static class TestWorld
    {
        /// <summary>Path of a file under the repository root, found by walking up from the test output.</summary>
        public static string RepoFile(string relativePath)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, relativePath);
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException($"'{relativePath}' not found above {AppContext.BaseDirectory}");
        }

        /// <summary>The game's input actions asset, loaded from src/Input/GameInput.inputactions.</summary>
        public static InputActionAsset LoadInput() =>
            InputActionAsset.FromJson(File.ReadAllText(RepoFile("src/Input/GameInput.inputactions")));

        /// <summary>Sets a serialized (private) field, as the Inspector would; call inside EngineLoop.Build.</summary>
        public static void Set(object target, string field, object value)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) { f.SetValue(target, value); return; }
            }
            throw new MissingFieldException(target.GetType().Name, field);
        }

        /// <summary>A static box whose top face lies at <paramref name="topY"/>.</summary>
        public static GameObject Ground(float topY = 0f, float width = 60f)
        {
            var go = new GameObject("Ground");
            go.transform.position = new Vector3(0f, topY - 0.5f, 0f);
            go.AddComponent<BoxCollider>().size = new Vector3(width, 1f, 4f);
            return go;
        }

        /// <summary>
        /// A character as the prefab holds it (tag "Player", Rigidbody, capsule of height 2 standing on
        /// <paramref name="feet"/>, Movement reading the game's input asset, a "Model" child turned by
        /// FacingDirectionRotator). Call inside EngineLoop.Build.
        /// </summary>
        public static Movement Character(Vector3 feet, string name = "Top Character")
        {
            var go = new GameObject(name) { tag = "Player" };
            go.transform.position = feet;
            var rb = go.AddComponent<Rigidbody>();
            rb.constraints = RigidbodyConstraints.FreezePositionZ;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.height = 2f;
            capsule.radius = 0.5f;
            var movement = go.AddComponent<Movement>();
            Set(movement, "inputActions", LoadInput());
            new GameObject("Model").transform.SetParent(go.transform, false);
            go.AddComponent<FacingDirectionRotator>();
            return movement;
        }
    }
}
