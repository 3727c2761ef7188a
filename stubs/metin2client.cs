// Stand-in for the game client metin2client.exe, which can't be had here. It records the arguments
// it was started with and its working folder in metin2client.txt in that folder, then exits.
using System;
using System.IO;

static class Client
{
    static void Main(string[] args)
    {
        File.WriteAllText("metin2client.txt", String.Join(" ", args) + "\n" + Environment.CurrentDirectory + "\n");
    }
}
