// A plain stand-in for the Unity engine, which is the host of these scripts and is not rebuilt
// here. It holds only the members that the files of src/ use, so they build and run outside Unity.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public class Transform
    {
        public Vector3 localPosition;
        public Vector3 localScale;
        public Quaternion localRotation;
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application
    {
        /// <summary>
        /// False, as in the editor, where the context-menu commands run.
        /// </summary>
        public static bool isPlaying { get { return false; } }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }
}
