// Starts the example: dotnet run --project example -- <scenario>
if (args.Length != 1) { Console.Error.WriteLine("usage: dotnet run --project example -- <scenario>"); return 2; }
using (var session = new Session(Console.Out, Directory.GetCurrentDirectory()))
    foreach (var line in File.ReadAllLines(args[0])) session.Run(line);
return 0;
