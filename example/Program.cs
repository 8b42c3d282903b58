// The start: the host's part of the game's player and the menu's calls. It loads the scene, creates the updater,
// checks for an update and, with the argument "download", downloads and installs it; Ctrl+C cancels the download.
using System;
using Actor.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;

Application.version = "1.0.0";
SceneManager.LoadScene("FordFlatVillage");
var update = new FordGameUpdate();
// Setting Cancel keeps Ctrl+C from ending the process, so the loop can finish and return its exit
// code.
Console.CancelKeyPress += (sender, press) => { press.Cancel = true; update.Cancel(); };
string shown = null;
void Report()
{
    string line = update.State + ": " + update.Message + (update.State == FordGameUpdate.Stage.Download ? " " + update.Percent + "%" : "");
    // Prints a line only when it changes, so each percent shows once.
    if (line != shown) Console.WriteLine(shown = line);
}
void Play()
{
    do Report(); while (PlayerLoop.Frame());
    Report();
}
update.Check();
Play();
if (args.Length > 0 && args[0] == "download" && update.State == FordGameUpdate.Stage.Offered)
{
    update.Download();
    Play();
}
return update.State == FordGameUpdate.Stage.Failed ? 1 : 0;
