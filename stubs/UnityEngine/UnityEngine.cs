// A stand-in for the Unity engine, which can't run here: only the members that the project's
// scripts, the example and the tests call, doing plainly what the engine does for them.
namespace UnityEngine
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    public class Object
    {
        public string name;
    }

    public class GameObject : Object
    {
        static readonly List<GameObject> scene = new();

        readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            this.transform = this.AddComponent<Transform>();
            scene.Add(this);
        }

        public Transform transform { get; }

        public static GameObject Find(string name)
        {
            return scene.Find(gameObject => gameObject.name == name);
        }

        /// <summary>
        /// Unity refuses a second component of a class marked DisallowMultipleComponent, but this
        /// stub never checks the attribute and adds any number of them.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            this.components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach(Component component in this.components)
            {
                if(component is T found)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Calls the parameterless method of that name, private ones too, on each component.</summary>
        public void SendMessage(string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach(Component component in this.components)
            {
                // Here a name that no component has is skipped silently, whereas Unity by default
                // logs an error.
                component.GetType().GetMethod(methodName, flags, Type.EmptyTypes)?.Invoke(component, null);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => this.gameObject.transform;
    }

    public class Transform : Component
    {
        public Vector3 position;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Camera : Component
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
    }

    public class MeshCollider : Component
    {
        public Mesh sharedMesh;

        /// <summary>True for the nearest triangle the ray meets within maxDistance, either face.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            bool hit = false;
            Vector3[] vertices = this.sharedMesh.vertices;
            int[] triangles = this.sharedMesh.triangles;
            for(int i = 0; i + 2 < triangles.Length; i += 3)
            {
                // The transform's offset moves the corner; the edges stay as they are.
                Vector3 a = vertices[triangles[i]] + this.transform.position;
                // Only the position is applied here, while Unity's collider also uses the
                // transform's rotation and scale.
                Vector3 edge1 = vertices[triangles[i + 1]] - vertices[triangles[i]];
                Vector3 edge2 = vertices[triangles[i + 2]] - vertices[triangles[i]];
                // Moller-Trumbore: solve origin + t * direction = a + u * edge1 + v * edge2.
                Vector3 p = Vector3.Cross(ray.direction, edge2);
                float determinant = Vector3.Dot(edge1, p);
                if(Math.Abs(determinant) < 1e-8f)
                {
                    continue;
                }
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / determinant;
                Vector3 q = Vector3.Cross(s, edge1);
                float v = Vector3.Dot(ray.direction, q) / determinant;
                float t = Vector3.Dot(edge2, q) / determinant;
                if(u < 0 || v < 0 || u + v > 1 || t < 0 || t > maxDistance || (hit && t >= hitInfo.distance))
                {
                    continue;
                }
                hit = true;
                hitInfo = new RaycastHit { point = ray.origin + ray.direction * t, distance = t };
            }
            return hit;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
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

        public static Vector3 zero => new Vector3(0, 0, 0);

        public Vector3 normalized
        {
            get
            {
                float magnitude = (float)Math.Sqrt(Dot(this, this));
                return magnitude > 1e-5f ? this * (1 / magnitude) : zero;
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Component
    {
        /// <summary>Every clip PlayOneShot was given, in order, so that a run can show what played.</summary>
        public readonly List<AudioClip> playedOneShots = new();

        public void PlayOneShot(AudioClip clip)
        {
            this.playedOneShots.Add(clip);
        }
    }

    public static class Random
    {
        static readonly System.Random generator = new();

        /// <summary>An int from min up to, but not including, max.</summary>
        public static int Range(int min, int max) => generator.Next(min, max);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);

        public static void LogError(object message) => Console.Error.WriteLine(message);
    }
}
