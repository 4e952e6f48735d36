/*
 * Drives the plugins from the console: Main calls Start once, passes each input line to Execute
 * until input ends or a line trims to quit, then destroys the plugin manager object. Start must
 * run first: it loads the plugins, initializes the engine, runs frames while coroutines are
 * pending, then hooks the script player's events and creates the label that the ui command writes
 * to. Execute maps a line's first word onto one service call, and PrintState lists actors, avatars
 * and the printer's images.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx.Bootstrap;
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Plays the game's part for the plugins: BepInEx's chainloader loads them, the engine starts from
/// the game folder, and each typed command does what the game would and prints what a player sees.
/// </summary>
public static class EncoreHost
{
    // At most this many frames (45 s) are run at start for the plugins' deferred subscriptions.
    private const int StartFrames = 60 * 45;
    /// <summary>
    /// Null until Start creates it, so the ui command needs Start to have run.
    /// </summary>
    private static NaninovelTMProText uiLabel;

    /// <summary>
    /// Like every user32.dll import of this assembly, resolved to libwinapi.so in the Chainloader
    /// assembly's folder once Start has called MapWindowsImports.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool SetWindowTextW(IntPtr hWnd, string lpString);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextW(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    public static void Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Start(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "game"));
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            Execute(line);
        // Destroying the manager object gives every plugin its OnDestroy.
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
    }

    public static void Start(string gameDir)
    {
        // Maps this host's own imports before anything can call SetWindowTextW or GetWindowTextW.
        Chainloader.MapWindowsImports(typeof(EncoreHost).Assembly);
        Chainloader.Start(gameDir);
        Engine.Initialize(gameDir);
        SceneManager.RaiseSceneLoaded();
        // Stops as soon as no coroutine is left, or after StartFrames frames: if the last deferred
        // coroutine ends during the 10th frame, exactly 10 frames run.
        for (var frame = 0; frame < StartFrames && FrameLoop.RunningCoroutines > 0; frame++)
            FrameLoop.RunFrame();

        var player = Engine.GetService<ScriptPlayer>();
        player.OnCommandExecutionStart += command => Console.WriteLine(command);
        player.OnMessagePrinted += (author, voice) =>
        {
            // A line with no author prints bare text; author A, text Hi and font F give "print A:
            // Hi [F]".
            var prefix = author == null ? "" : author + ": ";
            // Reads the printer as it is when the event fires, so changes made by handlers added
            // earlier show here.
            Console.WriteLine("print " + prefix + player.Printer.text + " [" + player.Printer.font.name + "]");
            Console.WriteLine("voice " + voice);
            Console.WriteLine("backlog " + prefix + player.Backlog.text);
        };
        uiLabel = new GameObject("UILabel").AddComponent<NaninovelTMProText>();
    }

    public static void Execute(string line)
    {
        // Gives at most two parts: "actor bg day" gives "actor" and "bg day"; an empty line gives
        // one empty part, which the empty case ignores.
        var parts = line.Trim().Split(' ', 2);
        var argument = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (parts[0])
            {
                case "play":
                    if (!Engine.GetService<ScriptPlayer>().Play(argument))
                        Console.WriteLine("no script: " + argument);
                    break;
                case "ui":
                    uiLabel.text = argument;
                    Console.WriteLine("ui " + uiLabel.text + " [" + uiLabel.font.name + "]");
                    break;
                case "title":
                    // Prints the caption as read back through GetWindowTextW, not the text that
                    // was sent.
                    SetWindowTextW(new IntPtr(1), argument);
                    var caption = new StringBuilder(1024);
                    GetWindowTextW(new IntPtr(1), caption, caption.Capacity);
                    Console.WriteLine("title " + caption);
                    break;
                case "actor":
                    // An empty argument gives no entries, so actor[0] throws
                    // IndexOutOfRangeException and the catch prints a bad argument message. A lone
                    // id passes a null appearance, which keeps the current one, and the background
                    // is always made visible.
                    var actor = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Engine.GetService<BackgroundManager>().Modify(actor[0], actor.Length > 1 ? actor[1] : null, true);
                    break;
                case "save":
                    Engine.GetService<StateManager>().SaveGame(argument);
                    break;
                case "load":
                    if (!Engine.GetService<StateManager>().LoadGame(argument))
                        Console.WriteLine("no save in slot: " + argument);
                    break;
                case "reset":
                    Engine.GetService<StateManager>().ResetState();
                    break;
                case "frames":
                    // Text that is not a number throws FormatException, which the catch reports;
                    // zero or a negative count runs no frame.
                    for (var i = int.Parse(argument); i > 0; i--)
                        FrameLoop.RunFrame();
                    break;
                case "state":
                    PrintState();
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("unknown command: " + parts[0] + " (play, ui, title, actor, save, load, reset, frames, state, quit)");
                    break;
            }
        }
        catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
        {
            // Only FormatException and IndexOutOfRangeException reach here; any other exception
            // passes up to Main.
            Console.WriteLine("bad argument for " + parts[0] + ": " + argument);
        }
    }

    private static void PrintState()
    {
        var actors = Engine.GetService<BackgroundManager>().Actors.Concat(Engine.GetService<CharacterManager>().Actors);
        foreach (var actor in actors)
        {
            var shown = "actor " + actor.Kind + " " + actor.Id + " " + actor.Appearance + " visible=" + actor.Visible;
            if (actor.VideoPlayer != null)
                shown += " video source=" + actor.VideoPlayer.source + " clip=" + (actor.VideoPlayer.clip ? actor.VideoPlayer.clip.name : "none") + " url=" + (actor.VideoPlayer.url ?? "none");
            else
                shown += " texture=" + Size(actor.Renderer.MainTexture);
            Console.WriteLine(shown);
        }
        foreach (var avatar in Engine.GetService<CharacterManager>().AvatarTextureLoader.Loaded)
            Console.WriteLine("avatar " + Path.GetFileName(avatar.Path) + " " + Size(avatar.Object));
        // FindObjectsOfTypeAll also returns inactive objects; only RawImages directly under the
        // MyADV printer count, namely the SD image and one per character.
        var printerImages = Resources.FindObjectsOfTypeAll(typeof(RawImage)).Cast<RawImage>()
            .Where(image => image.transform.parent != null && image.transform.parent.name == "MyADV");
        foreach (var image in printerImages)
        {
            var content = (image.texture as RenderTexture)?.Content;
            Console.WriteLine("rendertexture " + image.name + " " + (content ? content.name : "empty"));
        }
    }

    private static string Size(Texture texture) => texture ? texture.width + "x" + texture.height : "none";
}
