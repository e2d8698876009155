// The host example: starts the plugin as BepInEx and the game would, then runs commands from a
// file (the first argument) or standard input, one per line; '#' starts a comment.
using System;
using System.IO;

Host host = Host.Start(Console.Out);
TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
for (string line; (line = input.ReadLine()) != null;)
    if (!host.Execute(line)) Console.WriteLine("unknown command: " + line);
StandIn.Engine.Quit();
return host.Failed ? 1 : 0;
