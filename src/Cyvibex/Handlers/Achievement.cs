/*
 * Holds one achievement's identifiers, progress, unlocked flag, reward counts and unlock time in
 * Unix seconds. Unlock sets the flag and progress to 100, and stamps the current UTC time unless a
 * date is already set. A nonzero unlock date is never overwritten.
 */
using UnityEngine;

namespace Cyvibex.Handlers
{
    public class Achievement
    {
        private readonly string achievement_id;
        private readonly string achievement_google_id;
        private float achivement_progress;
        private bool unclocked;

        private readonly string title;
        private readonly string description;

        private readonly int reward;
        private int google_reward;


        private ulong unlockDate;

        /// <summary>
        /// Title and description are fixed placeholders, and the achievement starts locked even
        /// when a progress value or date is passed in.
        /// </summary>
        public Achievement(string id, string google_id, float progress = 0, int reward_count = 0, ulong date = 0)
        {
            achievement_id = id;
            achievement_google_id = google_id;
            achivement_progress = progress;
            unclocked = false;

            title = "Achievement title";
            description = "Achievement description";

            reward = reward_count;
            google_reward = 0;

            unlockDate = date;
        }

        public void Unlock()
        {
            unclocked = true;
            achivement_progress = 100;
            // A ulong cannot be negative, so this only tests for zero, which means no date yet.
            if (unlockDate <= 0)
            {
                unlockDate = (ulong)System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        public bool State { get { return unclocked; } }

        public string Id { get { return achievement_id; } }
        public string GoogleId { get { return achievement_google_id; } }

        public float Progress { get { return achivement_progress; }
            // Only increases are stored. At 40, setting 30 leaves 40, while setting 60 stores 60.
            set { if (value > achivement_progress)
                    achivement_progress = value;
            }
        }

        public string Title { get { return title; } }
        public string Description { get { return description; } }
        public ulong UnlockDate
        {
            get { return unlockDate; }
            // Ignored once a nonzero date exists from the constructor or Unlock.
            set { if (unlockDate <= 0) unlockDate = value; }
        }

        public int Reward { get { return reward; } }
        public int GoogleReward { get { return google_reward; } set { google_reward = value; } }
    }
}
