// The start: the host's part and no more. It loads the game stand-in, has the chainloader load
// the plugin, lets the game load its save, then runs frames for each command typed on standard
// input: key F8, click X Y, drag X1 Y1 X2 Y2, run, wait SECONDS, stats.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Saves___Serialization.Progression;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Assembly.Load("Assembly-CSharp");
IL2CPPChainloader.Instance.Execute(folder, Assembly.Load("MetaProgressionPlugin"));
new SaveManager(folder).Load(false);
Engine.Frame();

for (string line; (line = Console.ReadLine()) != null;)
{
    var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
    switch (a.Length > 0 ? a[0] : "")
    {
        case "key": Engine.Key(Enum.Parse<KeyCode>(a[1])); break;
        case "click": Engine.Click(F(1), F(2)); break;
        case "drag": Engine.Drag(F(1), F(2), F(3), F(4)); break;
        case "run": MyPlayer.StartRun(); Engine.Frame(); break;
        case "wait": Engine.Wait(F(1)); break;
        case "stats":
            if (MyPlayer.Instance == null) Console.WriteLine("no player: type run first");
            else foreach (var (stat, value) in MyPlayer.Instance.stats.stats) Console.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{stat} = {value}"));
            break;
        default: Console.WriteLine("commands: key F8, click X Y, drag X1 Y1 X2 Y2, run, wait SECONDS, stats"); break;
    }
}
