// Stand-in for the compensation web service: serves cards.json on 127.0.0.1 until it is stopped.
using System;
using System.IO;
using System.Threading;
using TalonService;

// The port of BaseUrl in src/app.config.
var port = 18024;
var portAt = Array.IndexOf(args, "--port");
if (portAt >= 0 && portAt + 1 < args.Length)
    port = int.Parse(args[portAt + 1]);

using var server = new TalonServer(Path.Combine(AppContext.BaseDirectory, "cards.json"));
server.Start(port);
Console.WriteLine($"TalonService listening on http://127.0.0.1:{port}/");
Thread.Sleep(Timeout.Infinite);
