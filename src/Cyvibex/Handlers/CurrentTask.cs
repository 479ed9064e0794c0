/*
 * Holds a public Task reference on a GameObject; no behaviour.
 */
using Cyvibex.Models.Tasks;
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class CurrentTask : MonoBehaviour
    {
        public Task task;
    }
}
