// Stand-in for Unity's UnityEngine.Serialization (no serializer here): the app's UsersScene.ShortLessonMap.cs imports
// the namespace and uses none of it; the rename marker attribute is the one type it holds.
using System;

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class FormerlySerializedAsAttribute : Attribute { }
}
