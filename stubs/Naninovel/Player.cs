// Stand-in for Naninovel's script manager, script player and state manager: the player runs a
// script line by line, printing text lines to the printer and backlog; the state manager saves the
// playback spot and actors to in-memory slots, and loads and resets them.
using System;
using System.Collections.Generic;
using System.IO;
using Naninovel.UI;

namespace Naninovel
{
    public interface IScriptManager
    {
        IResourceLoader<Script> ScriptLoader { get; }

        IResourceLoader<Script> ExternalScriptLoader { get; }
    }

    public class ScriptManager : IScriptManager
    {
        public ScriptManager(string gameDir)
        {
            ScriptLoader = new ResourceLoader<Script>("", Path.Combine(gameDir, "Scripts"), ReadScript);
            ExternalScriptLoader = new ResourceLoader<Script>("", Path.Combine(gameDir, "ExternalScripts"), ReadScript);
        }

        public IResourceLoader<Script> ScriptLoader { get; }

        public IResourceLoader<Script> ExternalScriptLoader { get; }

        private static Script ReadScript(string file, string path) => Script.FromText(path, File.ReadAllText(file), file);
    }

    public interface IScriptPlayer
    {
        event Action<Command> OnCommandExecutionStart;

        PlaybackSpot PlaybackSpot { get; }

        Script PlayedScript { get; }
    }

    public class ScriptPlayer : IScriptPlayer
    {
        private readonly ScriptManager scripts;
        private readonly CharacterManager characters;

        internal ScriptPlayer(ScriptManager scripts, CharacterManager characters, RevealableText printer, NaninovelTMProText backlog)
        {
            this.scripts = scripts;
            this.characters = characters;
            Printer = printer;
            Backlog = backlog;
            PlaybackSpot = PlaybackSpot.Invalid;
        }

        public event Action<Command> OnCommandExecutionStart;

        /// <summary>Raised after a text line is printed, with the author's name and the voice clip path.</summary>
        public event Action<string, string> OnMessagePrinted;

        public PlaybackSpot PlaybackSpot { get; private set; }

        public Script PlayedScript { get; private set; }

        public RevealableText Printer { get; }

        public NaninovelTMProText Backlog { get; }

        /// <summary>Loads the game's script of that path, else the external one; false when neither exists.</summary>
        public bool Play(string scriptPath)
        {
            if (!LoadScript(scriptPath))
                return false;
            // Runs every line at once within this call; Naninovel's player executes commands
            // asynchronously and waits for input after printed messages.
            foreach (var line in PlayedScript.Lines)
            {
                PlaybackSpot = new PlaybackSpot(scriptPath, line.LineIndex, 0);
                if (line.Command != null)
                {
                    OnCommandExecutionStart?.Invoke(line.Command);
                    if (line.Command.ShouldExecute)
                        line.Command.Execute();
                }
                else if (line.TextId != null)
                {
                    Print(scriptPath, line);
                }
            }
            return true;
        }

        internal bool LoadScript(string scriptPath)
        {
            var resource = scripts.ScriptLoader.Load(scriptPath, this).Result ?? scripts.ExternalScriptLoader.Load(scriptPath, this).Result;
            if (resource == null)
                return false;
            PlayedScript = resource.Object;
            return true;
        }

        internal void Stop(PlaybackSpot spot)
        {
            PlaybackSpot = spot;
            if (!spot.Valid)
                PlayedScript = null;
        }

        private void Print(string scriptPath, ScriptLine line)
        {
            var author = line.AuthorId == null ? null : characters.GetAuthorName(line.AuthorId);
            // The text comes from the script's text map as it is now, which a translation may have replaced.
            var text = PlayedScript.TextMap.TryGetValue(line.TextId, out var found) ? found : string.Empty;
            Printer.text = text;
            var voice = AutoVoiceResolver.Resolve(new LocalizableText(scriptPath, line.TextId));
            Backlog.text = text;
            if (line.AuthorId != null && characters.AvatarTextureLoader.FindFile(line.AuthorId) != null)
                characters.AvatarTextureLoader.Load(line.AuthorId, characters);
            OnMessagePrinted?.Invoke(author, voice);
        }
    }

    public class GameSaveLoadArgs
    {
        public GameSaveLoadArgs(string slotId)
        {
            SlotId = slotId;
        }

        public string SlotId { get; }
    }

    public class GameStateMap
    {
        private readonly List<object> states = new List<object>();

        public PlaybackSpot PlaybackSpot { get; set; }

        public T GetState<T>() where T : class => states.Find(s => s is T) as T;

        /// <summary>
        /// Appends, so GetState keeps finding the first state of a type; Naninovel's map replaces
        /// the state stored under that type.
        /// </summary>
        public void SetState(object state) => states.Add(state);
    }

    public interface IStateManager
    {
        event Action<GameSaveLoadArgs> OnGameLoadStarted;

        event Action<GameSaveLoadArgs> OnGameLoadFinished;

        event Action OnResetStarted;

        GameStateMap LastGameState { get; }

        void AddOnGameDeserializeTask(Func<GameStateMap, UniTask> task);

        void RemoveOnGameDeserializeTask(Func<GameStateMap, UniTask> task);
    }

    public class StateManager : IStateManager
    {
        private readonly ScriptPlayer player;
        private readonly List<Func<GameStateMap, UniTask>> deserializeTasks = new List<Func<GameStateMap, UniTask>>();
        private readonly Dictionary<string, GameStateMap> slots = new Dictionary<string, GameStateMap>();

        internal StateManager(ScriptPlayer player)
        {
            this.player = player;
        }

        public event Action<GameSaveLoadArgs> OnGameLoadStarted;

        public event Action<GameSaveLoadArgs> OnGameLoadFinished;

        public event Action OnResetStarted;

        public GameStateMap LastGameState { get; private set; }

        public void AddOnGameDeserializeTask(Func<GameStateMap, UniTask> task) => deserializeTasks.Add(task);

        public void RemoveOnGameDeserializeTask(Func<GameStateMap, UniTask> task) => deserializeTasks.Remove(task);

        public void SaveGame(string slotId)
        {
            var state = new GameStateMap { PlaybackSpot = player.PlaybackSpot };
            state.SetState(new BackgroundManager.GameState { ActorsMap = Engine.GetService<BackgroundManager>().SaveActors() });
            state.SetState(new CharacterManager.GameState { ActorsMap = Engine.GetService<CharacterManager>().SaveActors() });
            slots[slotId] = state;
        }

        /// <summary>Loads the slot's state; false when the slot is empty.</summary>
        public bool LoadGame(string slotId)
        {
            if (!slots.TryGetValue(slotId, out var state))
                return false;
            var args = new GameSaveLoadArgs(slotId);
            OnGameLoadStarted?.Invoke(args);
            RemoveAllActors();
            if (state.PlaybackSpot.Valid)
                player.LoadScript(state.PlaybackSpot.ScriptPath);
            player.Stop(state.PlaybackSpot);
            Engine.GetService<BackgroundManager>().RestoreActors(state.GetState<BackgroundManager.GameState>().ActorsMap);
            Engine.GetService<CharacterManager>().RestoreActors(state.GetState<CharacterManager.GameState>().ActorsMap);
            foreach (var task in deserializeTasks.ToArray())
                task(state);
            LastGameState = state;
            OnGameLoadFinished?.Invoke(args);
            return true;
        }

        public void ResetState()
        {
            OnResetStarted?.Invoke();
            RemoveAllActors();
            player.Stop(PlaybackSpot.Invalid);
        }

        private static void RemoveAllActors()
        {
            Engine.GetService<BackgroundManager>().RemoveAllActors();
            Engine.GetService<CharacterManager>().RemoveAllActors();
        }
    }
}
