// The example's console: starts the plugin as the host game would (see GameWorld), then reads the
// player's input from standard input, one line each, and ticks frames.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using Example;
using Unity.Netcode;
using UnityEngine;

// --host or --client: the game is networked with another example process over 127.0.0.1:PORT (--port, 7777 by default).
bool asClient = args.Contains("--client"), asHost = args.Contains("--host");
// Array.IndexOf gives -1 when --port is absent; when it is present, the next argument must be a
// number, or int.Parse or the index throws here.
int portAt = Array.IndexOf(args, "--port");
// For example, "--host --port 9000" gives portAt 1 and port 9000, and leaving out --port gives
// 7777.
int port = portAt >= 0 ? int.Parse(args[portAt + 1]) : 7777;
// When both flags are given, --client wins because it is tested first. With neither flag the
// transport is null, and GameWorld.Start hosts on its default transport.
var world = GameWorld.Start(asClient ? TcpTransport.Client(port) : asHost ? TcpTransport.Host(port) : null, asClient);
// Only networked runs are checked. IsListening is false here when the TCP transport could not be
// opened.
if ((asClient || asHost) && !world.Network.IsListening)
{
    Console.WriteLine("Could not " + (asClient ? "connect to" : "listen on") + " 127.0.0.1:" + port + ".");
    return 1;
}
Console.WriteLine("Ready. Commands: key H | type TEXT | click LABEL[#N] | slider N VALUE | frames N (real time) | move X Y Z | crouch | quickmenu | tvpower | boombox | pocket | radio | lobby | screen | quit");

// Lines are read aside; while none is waiting, frames pass in real time, so the game (and its
// network) keeps running between commands.
var lines = new BlockingCollection<string>();
// The reader thread blocks in ReadLine. At end of input it calls CompleteAdding, so the loop below
// ends once the queued lines are used up. IsBackground keeps it from holding the process open
// after quit.
new Thread(() => { string read; while ((read = Console.ReadLine()) != null) lines.Add(read); lines.CompleteAdding(); }) { IsBackground = true }.Start();
// IsCompleted turns true only after CompleteAdding and once every queued line has been taken.
while (!lines.IsCompleted)
{
    // Waits up to one frame's length for a line. On a timeout it ticks a single frame and waits
    // again, so with no input frames pass at about real speed.
    if (!lines.TryTake(out string line, (int)(EngineLoop.FrameSeconds * 1000))) { EngineLoop.Tick(); continue; }
    line = line.Trim();
    // Blank lines and lines that start with # are skipped, so a piped script can carry its own
    // comments.
    if (line.Length == 0 || line.StartsWith("#")) continue;
    // The command is the first word and rest is everything after the first space. For example,
    // "click Start#2" gives command "click" and rest "Start#2".
    int space = line.IndexOf(' ');
    string command = space < 0 ? line : line.Substring(0, space);
    string rest = space < 0 ? string.Empty : line.Substring(space + 1);
    switch (command)
    {
        case "key":
            // Case is ignored, so "key h" gives KeyCode.H, and an unknown name throws.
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
            // Parsed with the invariant culture, so "slider 0 0.5" reads 0.5 whatever the
            // machine's locale.
            EngineLoop.SetSlider(int.Parse(slider[0]), float.Parse(slider[1], CultureInfo.InvariantCulture));
            EngineLoop.Tick();
            break;
        case "frames":
            // Each tick here is followed by a frame-length sleep, so "frames 60" takes about 60
            // frame lengths of real time.
            for (int i = int.Parse(rest); i > 0; i--) { EngineLoop.Tick(); System.Threading.Thread.Sleep((int)(EngineLoop.FrameSeconds * 1000)); }
            break;
        case "move":
            string[] p = rest.Split(' ');
            world.Player.transform.position = new Vector3(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture), float.Parse(p[2], CultureInfo.InvariantCulture));
            EngineLoop.Tick();
            break;
        case "crouch":
            // No frame is ticked. The input callback runs directly and its result is printed at
            // once.
            world.Crouch();
            Console.WriteLine("crouching: " + world.Player.isCrouching);
            break;
        case "quickmenu":
            // Reset first, so the printed state shows only whether this call opened the menu.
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
            // In the game classes shown, pocketing a boombox that is playing stops its music
            // first.
            world.Boombox.PocketItem();
            EngineLoop.Tick();
            Console.WriteLine("boombox pocketed, playing: " + world.Boombox.isPlayingMusic);
            break;
        case "lobby":
            // The host leaves the session for the lobby and hosts a new one, as the host game does.
            world.Network.Shutdown();
            EngineLoop.Tick();
            world.Network.StartHost(asHost ? TcpTransport.Host(port) : null);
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
            // Returns at once, leaving the reader thread behind. Being a background thread, it
            // does not keep the process alive.
            return 0;
        default:
            Console.WriteLine("Unknown command: " + command);
            break;
    }
}
// Reached when standard input ends.
return 0;
