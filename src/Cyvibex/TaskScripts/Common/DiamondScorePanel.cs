/*
 * Keeps a single diamond score panel that is created lazily on first access and removed through
 * DestroyInstance. Creation adds the component to a new GameObject, so Awake runs at once and sets
 * up the collider, name and shift direction, plus a button for click subscribers when the store is
 * enabled. UpdateScore takes its value from Scores before the base panel redraws. Adding score
 * checks a 3000-diamond threshold that unlocks an achievement once per app run.
 */
using System;

using UnityEngine;

using Cyvibex.Handlers;

namespace Cyvibex.TaskScripts.Common {
    /// <summary>
    /// Panel with current diamond score
    /// </summary>
    public class DiamondScorePanel : ScorePanel {
        private static DiamondScorePanel instance;

        //Must be false on app start
        private static bool achievementUnlocked;

        /// <summary>
        /// Reading Instance creates the panel if none exists; IsInstance tests for one without
        /// creating it.
        /// </summary>
        public static DiamondScorePanel Instance {
            get {
                if (instance == null) {
                    var go = new GameObject("score_frame");
                    instance = go.AddComponent<DiamondScorePanel>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Checks both the component reference and its GameObject.
        /// </summary>
        public static bool IsInstance {
            get {
                return instance != null && instance.gameObject != null;
            }
        }

        public static ButtonS ButtonScript;

        /// <summary>
        /// Goes through Instance, so subscribing creates the panel if needed; Awake adds no button
        /// when the store is disabled, so the callback can be dropped.
        /// </summary>
        public static void SubscribeOnClick(Action<int> onClick) {
            if (Instance != null && ButtonScript != null) {
                ButtonScript.SubscribeOnButtonClick(onClick);
            }
        }

        /// <summary>
        /// Disables the component before destroying its transform and clears the reference, so the
        /// next Instance access builds a fresh panel; achievementUnlocked is not reset.
        /// </summary>
        public static void DestroyInstance() {
            if (instance != null) {
                instance.enabled = false;
                if (instance.transform != null) {
                    TaskUtils.DestroyTrf(instance.transform);
                }
                instance = null;
            }
        }

        private void Awake() {
            _panelCollider = gameObject.AddComponent<BoxCollider>();
            // Assigning a Vector2 leaves the collider's depth at zero.
            _panelCollider.size = new Vector2(116, 72);

            OnAwake();
            // Replaces the "score_frame" name given at creation.
            name = spineName = "diamond_score";
            DirectionToShiftScoreBoard = -1;
            if (AppConfig.EnableStore)
                ButtonScript = gameObject.AddComponent<ButtonS>();
        }

        public override void AddAdditionalScore(int scoreToAdd) {
            Utils.Dbg.LogDebug("DIAMONDS: AddAdditionalScore actualScore = " + actualScore + " + " + scoreToAdd + " = " + (actualScore + scoreToAdd), Color.cyan);
            base.AddAdditionalScore(scoreToAdd);

            Utils.Dbg.LogDebug("---- diamond count: " + actualScore);
            // Checked after the base adds the score, so the new total is compared with 3000; the
            // static flag stops it firing again, even after the panel is recreated.
            if (achievementUnlocked == false && achievementHandler != null && actualScore >= 3000) {
                if (PlayGamesScript.signedIn) {
                    PlayGamesScript.UnlockAchievement("YOUR_ACHIEVEMENT_ID");
                }
                achievementHandler.UnlockAchievement(AchievementsIds.Diamonds3000, PlayGamesScript.signedIn);
                achievementUnlocked = true;
            }
        }

        public override void UpdateScore() {
            // The displayed value comes from the accumulated total and must be assigned before
            // base.UpdateScore redraws.
            actualScore = Scores.TotalAdditionalScores;

            base.UpdateScore();
        }
    }
}
