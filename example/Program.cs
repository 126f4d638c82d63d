// dotnet run --project example -- SCRIPT   (or the script on standard input)
using System;
using System.IO;

var script = new Script(Console.Out);
script.Start();
using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
    script.RunAll(input);
