using System;
using System.IO;
using Xunit;

// The stand-in world and Harmony's patches are process-wide: tests run one at a time on one start.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One game folder with the plugins started in it by the example host, as a user would start them;
/// tests add their own scripts and run host commands, reading what the host prints.
/// </summary>
internal static class TestGame
{
    internal static readonly string Dir = Path.Combine(Path.GetTempPath(), "encore-test-" + Guid.NewGuid().ToString("N"));
    internal static readonly string Plugins = Path.Combine(Dir, "BepInEx", "plugins");
    internal static readonly string StartOutput;

    static TestGame()
    {
        // The plugin DLL that the tests reference is the copy the chainloader hands back.
        var plugin = typeof(NaninovelFontSwap).Assembly.Location;
        Directory.CreateDirectory(Path.Combine(Plugins, "trans", "img", "faces"));
        File.Copy(plugin, Path.Combine(Plugins, Path.GetFileName(plugin)));
        Write("BepInEx/plugins/fonts_cn", "思源黑体 SDF\n");
        Png("Resources/Backgrounds/MainBackground/Classroom.png", 4, 3);
        Png("Resources/Backgrounds/SD001/SD001_Happy.png", 2, 2);
        Png("Resources/Characters/Yuki/Smile.png", 4, 3);
        Png("Resources/CharacterAvatars/Yuki.png", 4, 3);
        Write("Resources/Backgrounds/Movie/Opening.mp4", "video");
        Png("BepInEx/plugins/trans/img/Classroom.png", 8, 6);
        // A JPEG start-of-frame segment: height 7, width 10.
        Bytes("BepInEx/plugins/trans/img/faces/Smile.jpg", 0xFF, 0xD8, 0xFF, 0xC0, 0, 17, 8, 0, 7, 0, 10, 1);
        Png("BepInEx/plugins/trans/img/Yuki.png", 9, 9);
        Write("BepInEx/plugins/trans/img/Opening.mp4", "video");
        StartOutput = Capture(() => EncoreHost.Start(Dir));
    }

    internal static void Write(string path, string text)
    {
        var file = Path.Combine(Dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    internal static void Bytes(string path, params byte[] bytes)
    {
        var file = Path.Combine(Dir, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, bytes);
    }

    /// <summary>A PNG header: signature, then the IHDR chunk with width and height.</summary>
    internal static void Png(string path, int width, int height) =>
        Bytes(path, 0x89, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, (byte)width, 0, 0, 0, (byte)height);

    /// <summary>Runs host commands and gives what the host and the plugins printed.</summary>
    internal static string Run(params string[] commands) => Capture(() =>
    {
        foreach (var command in commands)
            EncoreHost.Execute(command);
    });

    private static string Capture(Action action)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(previous);
        }
        return output.ToString().Replace("\r\n", "\n");
    }
}

/// <summary>Reaches a plugin's private members, for the rules its jobs rest on.</summary>
internal static class Private
{
    private const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    internal static object Call(Type type, object target, string method, params object[] args) => type.GetMethod(method, All).Invoke(target, args);

    internal static object Get(Type type, object target, string field) => type.GetField(field, All).GetValue(target);

    internal static void Set(Type type, object target, string field, object value) => type.GetField(field, All).SetValue(target, value);

    internal static T Plugin<T>() where T : UnityEngine.Component => TestGame.StartOutput != null ? BepInEx.Bootstrap.Chainloader.ManagerObject.GetComponent<T>() : null;
}
