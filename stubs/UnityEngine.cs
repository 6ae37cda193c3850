// Stand-in for the Unity engine: only the members that SmugDanceFix and the other stand-ins use, doing
// their plain part (object test, positions, vector math). The host's part (example/, tests/) plays the
// engine's role of creating components and calling Awake, Update and OnDestroy.
using System;

namespace UnityEngine
{
    public class Object
    {
        public static implicit operator bool(Object o)
        {
            return !ReferenceEquals(o, null);
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 right = new Vector3(1f, 0f, 0f);
    }

    public class Component : Object
    {
        public Transform transform { get; } = new Transform();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Camera : Behaviour
    {
        public static Camera main;
    }

    public class Animator : Behaviour
    {
        public float speed = 1f;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public Vector3 normalized
        {
            get
            {
                float length = (float)Math.Sqrt(Dot(this, this));
                return length > 1e-5f ? new Vector3(x / length, y / length, z / length) : zero;
            }
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt(Dot(a - b, a - b));
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);

        public static float Min(float a, float b) => Math.Min(a, b);

        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
    }
}
