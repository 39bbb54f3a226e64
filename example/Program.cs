// Starts the example: `dotnet run --project example -- [CONFIG_FOLDER] [--room GUESTS]`, then reads commands from stdin.
using System;

static class Program {
    /// <summary>
    /// Any argument other than --room is taken as the config folder, so the last one given wins. A
    /// --room with no value after it becomes the folder name, and a non-integer guest count throws
    /// before the session starts.
    /// </summary>
    static int Main(string[] args) {
        string config = "./config";
        int guests = -1;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--room" && i + 1 < args.Length) guests = int.Parse(args[++i]);
            else config = args[i];
        }
        HostSession session = new HostSession(Console.Out);
        session.Start(config, guests);
        string line;
        while ((line = Console.ReadLine()) != null) {
            Console.WriteLine("> " + line);
            try {
                // Each line is echoed before it runs. Any exception, such as a bad number or key
                // name, becomes one "Command failed" line, and reading goes on.
                if (!session.Run(line)) Console.WriteLine("Unknown command: " + line);
            } catch (Exception ex) {
                Console.WriteLine("Command failed: " + ex.Message);
            }
        }
        return 0;
    }
}
