/*
 * Adds Clear, which destroys every child of a transform and returns that transform so calls can
 * chain.
 */
using UnityEngine;

namespace Cyvibex.TaskScripts
{
    public static class TransformEx
    {
        public static Transform Clear(this Transform transform)
        {
            foreach (Transform child in transform)
            {
                Object.Destroy(child.gameObject);
            }

            return transform;
        }
    }
}
