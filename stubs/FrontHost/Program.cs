// Stand-in front: starts the in-memory terminal with the plug-in and reads the cashier's commands from stdin.
using FrontHost;
using System;

var front = new Front(Console.Out);
front.Start();
front.Run(Console.In);
