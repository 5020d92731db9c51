/*
 * Stand-in of the game engine's API (UnityEngine), not the engine: only the members that src/
 * calls. Debug writes one line to standard output, which stands for the game's log.
 */
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[LOG] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[WRN] " + message);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
