using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

// The engine stand-in's scene and time are static, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Helpers
    {
        /// <summary>
        /// What the action printed (the engine's log lines among it).
        /// </summary>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static GameObject Child(GameObject parent, string name, string text = null)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            if (text != null)
                child.AddComponent<Text>().text = text;
            return child;
        }

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
