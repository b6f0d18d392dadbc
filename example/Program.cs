// The host's part, as the game and BepInEx do it: load the plug-in, start the world and the local
// player, then run each line typed on standard input in the F5 console.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;

Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "usefulskills-example");
Chainloader.LoadPlugins(typeof(UsefulSkills.Plugin).Assembly);
StandInWorld.Start();

string line;
while ((line = System.Console.ReadLine()) != null)
{
    // What the config watcher queued for the main thread runs first, as once a frame in the game.
    ThreadingHelper.Update();
    int shown = Console.instance.m_chatBuffer.Count;
    Console.instance.TryRunCommand(line);
    foreach (string text in Console.instance.m_chatBuffer.GetRange(shown, Console.instance.m_chatBuffer.Count - shown))
        System.Console.WriteLine(text);
}
