// Starts the example host: `dotnet run --project example [-- --server | --client]`, then one command a line on stdin.
string mode = args.Length > 0 ? args[0] : null;
if (args.Length > 1 || (mode != null && mode != "--server" && mode != "--client"))
{
    System.Console.Error.WriteLine("usage: dotnet run --project example [-- --server | --client] < commands");
    return 2;
}
var host = new Host(System.Console.Out, mode);
for (string line; (line = System.Console.ReadLine()) != null;)
    host.Run(line);
return 0;
