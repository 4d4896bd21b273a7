using System;
using Example;

// Starts the stand-in game with the plug-in loaded (arguments: prefabs or locations the game lacks), then reads host actions from standard input.
Host host = new Host(Console.Out);
host.Start(args);
string line;
while ((line = Console.ReadLine()) != null) host.Execute(line);
