using UnityEngine;
using UnityEngine.SceneManagement;

namespace Skate.Play
{
    /// <summary>Starts the game (default) or the phone app ("phone") on the console host.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "phone") Scenes.RegisterPhone();
            else Scenes.RegisterGame();
            SceneManager.LoadScene(0);
            ConsoleHost.Run();
        }
    }
}
