// Stand-in for the Unity engine's Object: a plain object with a name and a unique instance id.
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;

        private readonly int _instanceId = Interlocked.Increment(ref s_nextInstanceId);

        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        /// <summary>
        /// As in Unity, an object reference tests false when it is null.
        /// </summary>
        public static implicit operator bool(Object exists)
        {
            return !ReferenceEquals(exists, null);
        }
    }
}
