// Stand-in for UnityEngine's Time, plus EngineLoop, a host-side stand-in for Unity's player loop.
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime, time;
        public static int frameCount;
    }

    // Host side: the test or tool calls Frame where Unity would run a frame (Update, then LateUpdate).
    public static class EngineLoop
    {
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            Run("Update");
            Run("LateUpdate");
            Input.EndFrame();
        }

        // Calls the method on each live, enabled MonoBehaviour whose object is active.
        private static void Run(string method)
        {
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy)
                {
                    b.Call(method);
                }
            }
        }
    }
}
