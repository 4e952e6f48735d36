// Stand-in for Naninovel's background and character actors: each actor is a GameObject named by its
// id with a TransitionalRenderer; its appearances load from Resources/<Kind>/<id>/<appearance>.*
// (a video actor when that folder holds video files), and a shown actor draws into its metadata's
// RenderTexture.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Naninovel
{
    public interface IActorManager
    {
        event Action<string> OnActorAdded;

        void GetAllActorIds(ICollection<string> result);

        bool ActorExists(string actorId);

        Actor GetActor(string actorId);

        void RemoveActor(string actorId);

        IResourceLoader GetAppearanceLoader(string actorId);
    }

    public interface IBackgroundManager : IActorManager
    {
    }

    public interface ICharacterManager : IActorManager
    {
    }

    public class TransitionalRenderer : MonoBehaviour
    {
        public Texture MainTexture { get; set; }

        public Texture TransitionTexture { get; set; }
    }

    public class ActorState
    {
        public bool Visible;
        public string Appearance;
    }

    public class BackgroundState : ActorState
    {
    }

    public class CharacterState : ActorState
    {
    }

    public sealed class Actor
    {
        private bool visible;

        internal Actor(string id, string kind, RenderTexture renderTexture)
        {
            Id = id;
            Kind = kind;
            RenderTexture = renderTexture;
            GameObject = new GameObject(id);
            Renderer = GameObject.AddComponent<TransitionalRenderer>();
            var folder = Path.Combine(Engine.GameDir, "Resources", kind, id);
            // Picks a video actor from the files in its folder, whereas Naninovel takes an actor's
            // implementation from its metadata.
            var isVideo = Directory.Exists(folder) && Directory.GetFiles(folder).Any(IsVideoFile);
            if (isVideo)
            {
                VideoPlayer = GameObject.AddComponent<VideoPlayer>();
                AppearanceLoader = new ResourceLoader<VideoClip>(kind + "/" + id, folder, (file, path) => new VideoClip { name = Path.GetFileName(path) });
            }
            else
            {
                AppearanceLoader = new ResourceLoader<Texture2D>(kind + "/" + id, folder, LoadTexture);
            }
        }

        public string Id { get; }

        public string Kind { get; }

        public string Appearance { get; private set; }

        public GameObject GameObject { get; }

        public TransitionalRenderer Renderer { get; }

        public VideoPlayer VideoPlayer { get; }

        public RenderTexture RenderTexture { get; }

        public IResourceLoader AppearanceLoader { get; }

        public bool Visible
        {
            get => visible;
            set
            {
                visible = value;
                Draw();
            }
        }

        internal static Texture2D LoadTexture(string file, string path)
        {
            var texture = new Texture2D(2, 2) { name = Path.GetFileName(path) };
            texture.LoadImage(File.ReadAllBytes(file), false);
            return texture;
        }

        internal void ChangeAppearance(string appearance)
        {
            Appearance = appearance;
            if (AppearanceLoader is ResourceLoader<VideoClip> videoLoader)
            {
                VideoPlayer.clip = videoLoader.Load(appearance, this).Result?.Object;
                VideoPlayer.source = VideoSource.VideoClip;
            }
            else
            {
                Renderer.MainTexture = ((ResourceLoader<Texture2D>)AppearanceLoader).Load(appearance, this).Result?.Object;
            }
            Draw();
        }

        private void Draw()
        {
            if (visible && Renderer.MainTexture)
                RenderTexture.Content = Renderer.MainTexture;
        }

        private static bool IsVideoFile(string file) => new[] { ".mp4", ".webm", ".mov", ".avi", ".m4v" }.Contains(Path.GetExtension(file).ToLowerInvariant());
    }

    public abstract class ActorManager<TState> : IActorManager where TState : ActorState, new()
    {
        private readonly string kind;
        private readonly ActorManagerConfiguration configuration;
        private readonly Dictionary<string, Actor> actors = new Dictionary<string, Actor>(StringComparer.OrdinalIgnoreCase);

        protected ActorManager(string kind, ActorManagerConfiguration configuration)
        {
            this.kind = kind;
            this.configuration = configuration;
        }

        public event Action<string> OnActorAdded;

        public IEnumerable<Actor> Actors => actors.Values;

        public void GetAllActorIds(ICollection<string> result)
        {
            foreach (var id in actors.Keys)
                result.Add(id);
        }

        public bool ActorExists(string actorId) => actors.ContainsKey(actorId);

        public Actor GetActor(string actorId) => actors.TryGetValue(actorId, out var actor) ? actor : null;

        public IResourceLoader GetAppearanceLoader(string actorId) => GetActor(actorId)?.AppearanceLoader;

        public void RemoveActor(string actorId)
        {
            if (!actors.Remove(actorId, out var actor))
                return;
            actor.Visible = false;
            UnityEngine.Object.Destroy(actor.GameObject);
        }

        public void RemoveAllActors()
        {
            foreach (var id in actors.Keys.ToList())
                RemoveActor(id);
        }

        /// <summary>Adds the actor when missing (OnActorAdded comes before its first appearance loads), then sets its appearance and visibility.</summary>
        public void Modify(string actorId, string appearance, bool visible)
        {
            if (!actors.TryGetValue(actorId, out var actor))
            {
                actors[actorId] = actor = new Actor(actorId, kind, configuration.GetMetadataOrDefault(actorId).RenderTexture);
                OnActorAdded?.Invoke(actorId);
                OnActorCreated(actor);
            }
            if (!string.IsNullOrEmpty(appearance))
                actor.ChangeAppearance(appearance);
            actor.Visible = visible;
        }

        public void Hide(string actorId)
        {
            if (actors.TryGetValue(actorId, out var actor))
                actor.Visible = false;
        }

        public void HideAll()
        {
            foreach (var actor in actors.Values)
                actor.Visible = false;
        }

        internal Dictionary<string, TState> SaveActors() =>
            actors.Values.ToDictionary(a => a.Id, a => new TState { Visible = a.Visible, Appearance = a.Appearance }, StringComparer.OrdinalIgnoreCase);

        internal void RestoreActors(Dictionary<string, TState> states)
        {
            foreach (var pair in states)
                Modify(pair.Key, pair.Value.Appearance, pair.Value.Visible);
        }

        protected virtual void OnActorCreated(Actor actor)
        {
        }
    }

    public class BackgroundManager : ActorManager<BackgroundState>, IBackgroundManager
    {
        public BackgroundManager()
            : base("Backgrounds", Engine.GetConfiguration<BackgroundsConfiguration>())
        {
        }

        public class GameState
        {
            public Dictionary<string, BackgroundState> ActorsMap = new Dictionary<string, BackgroundState>();
        }
    }

    public class CharacterManager : ActorManager<CharacterState>, ICharacterManager
    {
        private readonly ResourceLoader<Texture2D> avatarTextureLoader;
        private readonly GameObject printer;
        private readonly HashSet<string> portraits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CharacterManager(string gameDir, GameObject printer)
            : base("Characters", Engine.GetConfiguration<CharactersConfiguration>())
        {
            this.printer = printer;
            avatarTextureLoader = new ResourceLoader<Texture2D>("CharacterAvatars", Path.Combine(gameDir, "Resources", "CharacterAvatars"), Actor.LoadTexture);
        }

        public ResourceLoader<Texture2D> AvatarTextureLoader => avatarTextureLoader;

        /// <summary>The name shown for a character: its id, as no display names are set here.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string GetAuthorName(string characterId) => characterId;

        // The printer shows each character in a RawImage of its own.
        protected override void OnActorCreated(Actor actor)
        {
            if (portraits.Add(actor.Id))
                Engine.Child(printer, actor.Id).AddComponent<RawImage>().texture = actor.RenderTexture;
        }

        public class GameState
        {
            public Dictionary<string, CharacterState> ActorsMap = new Dictionary<string, CharacterState>();
        }
    }
}
