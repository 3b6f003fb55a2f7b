// The start: plays the host for the plug-in and nothing more. It starts the stand-in loader with the stand-in
// plug-ins and MistPractice.Plugin, keeping BepInEx's config files in the folder it is given, then reads commands,
// one a line, from standard input (README lists them), printing every log line and, on `screen`, the GUI's text.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DebugMod;
using QuickWarp;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- CONFIG_FOLDER < COMMANDS");
            return 2;
        }
        // The constructor already loads the plug-ins and runs one frame, so the first command
        // meets plug-ins that have had Awake, OnEnable and Start.
        var host = new Host(args[0], Console.WriteLine, Host.AllPlugins);
        string line;
        while ((line = Console.ReadLine()) != null) host.Run(line);
        // Once standard input ends, Quit destroys every object, so each plug-in's OnDestroy runs
        // before the exit code 0.
        host.Quit();
        return 0;
    }
}

public sealed class Host
{
    /// <summary>
    /// Chainloader loads each plug-in after the plug-ins it names as dependencies, so this order
    /// matters only among plug-ins that don't depend on one another.
    /// </summary>
    public static readonly Type[] AllPlugins =
        { typeof(DebugModPlugin), typeof(QuickWarpPlugin), typeof(ConfigurationManager.ConfigurationManager), typeof(MistPractice.Plugin) };
    readonly string folder;
    readonly Action<string> print;
    readonly Type[] plugins;

    public Host(string folder, Action<string> print, params Type[] plugins)
    {
        this.folder = folder;
        this.print = print;
        this.plugins = plugins;
        Start();
    }

    void Start()
    {
        // Reset comes first so that a restart begins again from an empty menu scene, with no
        // objects left from before.
        Engine.Reset();
        // The folder must exist before the plug-ins bind settings, because each Bind writes its
        // config file there.
        Directory.CreateDirectory(folder);
        Paths.ConfigPath = folder;
        BepInEx.Logging.Logger.Listener = print;
        // ConfigPath and the log listener are set before this because each plug-in's constructor
        // reads them.
        Chainloader.Start(plugins);
        Engine.Frame();
    }

    /// <summary>Quits the game: every object is destroyed, the plug-ins' OnDestroy included.</summary>
    public void Quit() => Engine.Reset();

    /// <summary>One command, ending in a frame (or N frames).</summary>
    public void Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Blank lines, and lines whose first word starts with #, are skipped: nothing is printed
        // and no frame runs.
        if (words.Length == 0 || words[0].StartsWith("#")) return;
        print("> " + line.Trim());
        string click = null;
        int frames = 1;
        try
        {
            switch (words[0])
            {
                case "keys": Input.Hold(words.Skip(1).Select(Enum.Parse<KeyCode>)); break;
                case "click":
                    int n = 1;
                    // A last word that parses as a number is a click count: "click Save State 3"
                    // clicks the label "Save State" 3 times, while "click 3" clicks a control
                    // labelled "3" once, because a count needs at least one label word before it.
                    bool counted = words.Length > 2 && int.TryParse(words[^1], out n);
                    click = string.Join(" ", words.Skip(1).Take(words.Length - (counted ? 2 : 1)));
                    GuiRecorder.Click(click, counted ? n : 1);
                    break;
                // A word that isn't a number throws FormatException, which is reported below; zero
                // or a negative count runs no frame.
                case "frame": frames = words.Length > 1 ? int.Parse(words[1]) : 1; break;
                case "screen": break;
                case "load": GameManager.LoadSave(); break;
                case "enter": GameManager.instance.WalkIn(words[1], words[2]); break;
                case "exit":
                    TransitionPoint.TransitionPoints.First(t => t && t.name == words[1] && t.gameObject.scene == SceneManager.GetActiveScene()).Leave();
                    break;
                case "hit":
                    SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(r => r.GetComponentsInChildren<Breakable>(true))
                        .First(b => b.name == string.Join(" ", words.Skip(1))).Hit();
                    break;
                // If no plug-in with this GUID was loaded, the lookup throws KeyNotFoundException,
                // which is reported below.
                case "savestate": ((DebugModPlugin)Chainloader.PluginInfos["io.github.hk-speedrunning.debugmod"].Instance).QuickSave(); break;
                case "loadstate": ((DebugModPlugin)Chainloader.PluginInfos["io.github.hk-speedrunning.debugmod"].Instance).QuickLoad(); break;
                // Returns at once, because Start has already run its own frame.
                case "restart": Quit(); Start(); return;
                default: print("unknown command: " + words[0]); return;
            }
        }
        catch (Exception e) when (e is InvalidOperationException || e is NullReferenceException || e is ArgumentException
            || e is IndexOutOfRangeException || e is FormatException || e is System.Collections.Generic.KeyNotFoundException)
        {
            // Only the exception types in the filter become this message, and no frame runs; any
            // other exception leaves Run and ends the program.
            print("cannot do that now: " + e.Message);
            return;
        }
        for (int i = 0; i < frames; i++) Engine.Frame();
        // This is read only after the frames have run, because GuiRecorder is fed by the OnGUI
        // passes inside Engine.Frame.
        if (click != null && GuiRecorder.Missed) print("no control \"" + click + "\" on screen");
        if (words[0] == "screen") print(GuiRecorder.Text.TrimEnd());
    }
}
