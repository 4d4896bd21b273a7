using System;
using Example;

// Starts the stand-in game with the plug-in loaded, then reads host actions from standard input.
Host host = new Host(Console.Out);
host.Start();
string line;
while ((line = Console.ReadLine()) != null) host.Execute(line);
