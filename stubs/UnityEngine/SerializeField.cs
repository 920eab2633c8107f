// Stand-in for the Unity engine's SerializeField attribute: a plain marker.
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
