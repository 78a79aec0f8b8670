// Stand-in for the game's Zorro.Core library: optional values, singletons and the binary
// serialisation entry point the plugin's callers use.
using System.IO;
using UnityEngine;

namespace Zorro.Core
{
    public struct Optionable<T>
    {
        private readonly T _value;

        private Optionable(T value, bool some)
        {
            _value = value;
            IsSome = some;
        }

        public bool IsSome { get; }
        public bool IsNone => !IsSome;
        public T Value => _value;

        public static Optionable<T> Some(T value) => new Optionable<T>(value, true);
        public static Optionable<T> None => default;
    }

    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() => Instance = (T)this;
    }

    /// <summary>An asset that the game loads once; the host sets Instance.</summary>
    public class SingletonAsset<T> : ScriptableObject where T : SingletonAsset<T>
    {
        public static T Instance { get; set; }
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        void Deserialize(BinaryReader reader);

        public static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }

        public static T GetFromManagedArray<T>(byte[] data) where T : IBinarySerializable, new()
        {
            var value = new T();
            using var reader = new BinaryReader(new MemoryStream(data));
            value.Deserialize(reader);
            return value;
        }
    }
}

namespace UnityEngine
{
    /// <summary>
    /// A plain class made with new here, which Resources.FindObjectsOfTypeAll never lists; Unity
    /// makes ScriptableObjects with CreateInstance and lists them there.
    /// </summary>
    public class ScriptableObject : Object { }
}
