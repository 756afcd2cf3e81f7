// The example's console: starts the plugin as the host game would (see GameWorld), then reads the
// player's input from standard input, one line each, and ticks frames.
using System;
using System.Globalization;
using Example;
using UnityEngine;

var world = GameWorld.Start();
Console.WriteLine("Ready. Commands: key H | type TEXT | click LABEL[#N] | slider N VALUE | frames N (real time) | move X Y Z | crouch | quickmenu | tvpower | boombox | pocket | radio | lobby | screen | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith("#")) continue;
    int space = line.IndexOf(' ');
    string command = space < 0 ? line : line.Substring(0, space);
    string rest = space < 0 ? string.Empty : line.Substring(space + 1);
    switch (command)
    {
        case "key":
            EngineLoop.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), rest, true));
            EngineLoop.Tick();
            break;
        case "type":
            EngineLoop.TypeText(rest);
            EngineLoop.Tick();
            break;
        case "click":
            EngineLoop.Click(rest);
            EngineLoop.Tick();
            if (EngineLoop.LastClickMissed) Console.WriteLine("No enabled button labelled '" + rest + "'.");
            break;
        case "slider":
            string[] slider = rest.Split(' ');
            EngineLoop.SetSlider(int.Parse(slider[0]), float.Parse(slider[1], CultureInfo.InvariantCulture));
            EngineLoop.Tick();
            break;
        case "frames":
            for (int i = int.Parse(rest); i > 0; i--) { EngineLoop.Tick(); System.Threading.Thread.Sleep((int)(EngineLoop.FrameSeconds * 1000)); }
            break;
        case "move":
            string[] p = rest.Split(' ');
            world.Player.transform.position = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
            EngineLoop.Tick();
            break;
        case "crouch":
            world.Crouch();
            Console.WriteLine("crouching: " + world.Player.isCrouching);
            break;
        case "quickmenu":
            world.QuickMenu.isMenuOpen = false;
            world.QuickMenu.OpenQuickMenu();
            Console.WriteLine("quick menu open: " + world.QuickMenu.isMenuOpen);
            break;
        case "tvpower":
            world.Tv.TurnTVOnOff(!world.Tv.tvOn);
            EngineLoop.Tick();
            Console.WriteLine("TV on: " + world.Tv.tvOn);
            break;
        case "boombox":
            world.Boombox.StartMusic(!world.Boombox.isPlayingMusic);
            EngineLoop.Tick();
            Console.WriteLine("boombox playing: " + world.Boombox.isPlayingMusic);
            break;
        case "pocket":
            world.Boombox.PocketItem();
            EngineLoop.Tick();
            Console.WriteLine("boombox pocketed, playing: " + world.Boombox.isPlayingMusic);
            break;
        case "lobby":
            // The host leaves the session for the lobby and hosts a new one, as the host game does.
            world.Network.Shutdown();
            EngineLoop.Tick();
            world.Network.StartHost();
            EngineLoop.Tick();
            break;
        case "radio":
            world.Cruiser.radioOn = !world.Cruiser.radioOn;
            EngineLoop.Tick();
            Console.WriteLine("cruiser radio on: " + world.Cruiser.radioOn);
            break;
        case "screen":
            foreach (GuiDraw draw in EngineLoop.LastScreen) Console.WriteLine(draw);
            Console.WriteLine("--");
            break;
        case "quit":
            return;
        default:
            Console.WriteLine("Unknown command: " + command);
            break;
    }
}
