// Stand-in for Naninovel's Engine: starts from a game folder, creates the services and the printer
// UI, and serves them and the actor configurations.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Naninovel
{
    public static class Engine
    {
        private static readonly List<object> services = new List<object>();
        private static readonly List<object> configurations = new List<object>();

        public static bool Initialized { get; private set; }

        public static string GameDir { get; private set; }

        public static void Initialize(string gameDir)
        {
            GameDir = Path.GetFullPath(gameDir);
            configurations.Add(new BackgroundsConfiguration());
            configurations.Add(new CharactersConfiguration());

            var root = new GameObject("Naninovel");
            var ui = Child(root, "UI");
            var printer = Child(Child(ui, "TextPrinter"), "MyADV");
            var sd = Child(printer, "SD").AddComponent<RawImage>();
            sd.texture = GetConfiguration<BackgroundsConfiguration>().GetMetadataOrDefault("SD001").RenderTexture;
            var backlog = Child(Child(ui, "Backlog"), "Message");
            backlog.AddComponent<BacklogMessageUI>();

            var scripts = new ScriptManager(GameDir);
            var characters = new CharacterManager(GameDir, printer);
            var player = new ScriptPlayer(scripts, characters,
                Child(printer, "Text").AddComponent<RevealableText>(), Child(backlog, "Text").AddComponent<NaninovelTMProText>());
            services.AddRange(new object[] { scripts, new BackgroundManager(), characters, player, new StateManager(player) });
            Initialized = true;
        }

        internal static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.parent = parent.transform;
            return child;
        }

        public static bool TryGetService<T>(out T service) where T : class
        {
            service = services.OfType<T>().FirstOrDefault();
            return service != null;
        }

        public static T GetService<T>() where T : class => services.OfType<T>().FirstOrDefault();

        public static void FindAllServices<T>(ICollection<T> result) where T : class
        {
            foreach (var service in services.OfType<T>())
                result.Add(service);
        }

        public static T GetConfiguration<T>() where T : class => configurations.OfType<T>().FirstOrDefault();
    }

    public class ActorMetadata
    {
        public RenderTexture RenderTexture { get; internal set; }
    }

    public abstract class ActorManagerConfiguration
    {
        private readonly Dictionary<string, ActorMetadata> metadata = new Dictionary<string, ActorMetadata>(StringComparer.OrdinalIgnoreCase);

        public ActorMetadata GetMetadataOrDefault(string actorId)
        {
            // An unknown id gets, and keeps, new metadata with its own 256x256 RenderTexture;
            // Naninovel hands back the shared default metadata.
            if (!metadata.TryGetValue(actorId, out var found))
                metadata[actorId] = found = new ActorMetadata { RenderTexture = new RenderTexture(256, 256, 0) { name = actorId } };
            return found;
        }
    }

    public class BackgroundsConfiguration : ActorManagerConfiguration
    {
    }

    public class CharactersConfiguration : ActorManagerConfiguration
    {
    }

    public static class TextureUtils
    {
        public static void Clear(RenderTexture texture) => texture.Content = null;
    }

    public struct UniTask
    {
        public static UniTask CompletedTask => default;
    }
}
