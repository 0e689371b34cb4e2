// The example: hosts the game as Unity would. It builds the scene, runs frames and reads a player's
// commands, one a line, from standard input, printing the screen after each.
using System;
using System.IO;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "camera-moves-game");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--seed") UnityEngine.Random.InitState(int.Parse(args[i + 1]));
            else if (args[i] == "--data") data = args[i + 1];
            else
            {
                Console.Error.WriteLine("usage: example [--seed N] [--data DIR]");
                return 2;
            }
        }
        Directory.CreateDirectory(data);
        Application.persistentDataPath = data;

        Player player = new Player(GameScene.Build());
        Console.WriteLine(player.Begin());
        string line;
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            Console.WriteLine("> " + line);
            Console.WriteLine(player.Run(line));
            if (Host.QuitRequested) break;
        }
        return 0;
    }
}
