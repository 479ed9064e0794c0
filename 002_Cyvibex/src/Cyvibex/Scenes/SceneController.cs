using System;
using System.Collections.Generic;

namespace Cyvibex.Scenes
{
    public static class SceneController
    {
        /// <summary>
        /// Tasks are done in their order: the index of the first task done after a task that is not
        /// done, or -1 when the done tasks are consecutive from the first.
        /// </summary>
        public static int GetConseqTaskIndex(List<Tuple<int, bool>> taskIdsAndStates)
        {
            bool gap = false;
            for (int i = 0; i < taskIdsAndStates.Count; i++)
            {
                if (!taskIdsAndStates[i].Item2) gap = true;
                else if (gap) return i;
            }
            return -1;
        }
    }
}
