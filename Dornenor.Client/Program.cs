using System;

/// <summary>
/// Process entry of Dornenor.Client.exe; the game's own entry is Dornenor.Client.Program.RunGame.
/// </summary>
public static class Program {
    [STAThread]
    public static int Main(string[] args) {
        return Dornenor.Client.Program.RunGame(args);
    }
}
