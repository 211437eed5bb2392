// The host program's entry point: `KspHost [--root DIR] [SCRIPT]` runs the typed commands of SCRIPT,
// or of standard input when no script is named, and prints what happened.
using System;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        string root = null, script = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
            else script = args[i];
        }
        Host host = new Host(root ?? Host.FindRepositoryRoot(), Console.Out);
        using (TextReader reader = script != null ? new StreamReader(script) : Console.In)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                host.Execute(line);
                if (host.Quit) break;
            }
        }
        return 0;
    }
}
