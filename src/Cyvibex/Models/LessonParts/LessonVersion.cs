/*
 * Three-part major.minor.patch version for lessons, parsed from dotted strings and compared field
 * by field. The string constructor starts from 0.0.0 and lets UpdateFromVersionString overwrite
 * each part it can parse. Missing or unparsable parts therefore stay 0 and only produce a warning.
 * The parameterless constructor defaults to 1.1.1 instead.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Cyvibex.Models.LessonParts
{
    [Serializable]
    public class LessonVersion
    {
        public int major;
        public int minor;
        public int patch;

        public LessonVersion()
        {
            major = 1;
            minor = 1;
            patch = 1;
        }

        public LessonVersion(int majorVersion, int minorVersion, int patchVersion)
        {
            major = majorVersion;
            minor = minorVersion;
            patch = patchVersion;
        }

        /// <summary>
        /// The info text is appended to every parse warning to give context.
        /// </summary>
        public LessonVersion(string version, string info="")
        {
            major = 0;
            minor = 0;
            patch = 0;
            UpdateFromVersionString(version, info);
        }

        public bool Equals(LessonVersion ver)
        {
            // Throws NullReferenceException if ver is null.
            return major == ver.major && minor == ver.minor && patch == ver.patch;
        }

        /// <summary>
        /// True when this version is not newer than ver, checking major, then minor, then patch.
        /// For example, 1.2.9 against 1.3.0 is true by minor, and 2.0.0 against 1.9.9 is false.
        /// </summary>
        public bool EqualsOrLessThan(LessonVersion ver)
        {
            bool result = false;
            
            if (this.major < ver.major) {
                result = true;
            }
            else if (this.major == ver.major && this.minor < ver.minor) {
                result = true;
            }
            else if (this.major == ver.major && this.minor == ver.minor && this.patch <= ver.patch) {
                result = true;
            }
            
            return result;
        }

        public override string ToString()
        {
            return major + "." + minor + "." + patch;
        }

        public static bool IsVersionStringValid(string versionString)
        {
            if (string.IsNullOrEmpty(versionString))
            {
                Debug.LogWarning("Version string is null or empty.");
                return false;
            }

            // The anchored pattern accepts one or more dot-separated digit groups such as 1, 1.2
            // or 1.2.3.4. Strings like 1.2a or 1. give no match, so the count is 0 or 1.
            var re = new Regex(@"^\d+(\.\d+)*$");
            var matches = re.Matches(versionString);
            return matches.Count == 1;
        }

        public void UpdateFromVersionString(string versionString, string info="")
        {
            // Leaves all three fields as they are, which is 0.0.0 when called from the string
            // constructor.
            if (string.IsNullOrEmpty(versionString))
            {
                Debug.LogWarning("Version string is null or empty, major, minor and patch versions will have their default values.");
                return;
            }

            var splitVersion = versionString.Split('.');

            // Each part is parsed on its own, so one bad part keeps its prior value without
            // stopping the others. For example, "2.x.5" gives major 2, minor unchanged and patch
            // 5.
            try
            {
                major = Convert.ToInt32(splitVersion[0]);
            }
            catch(Exception error)
            {
                Debug.LogWarning("Couldn’t parse lesson major version, passed version string is “" + versionString + "”, error message: “" + error.Message + "”. " + info);
            }

            if(splitVersion.Length > 1)
            {
                try
                {
                    minor = Convert.ToInt32(splitVersion[1]);
                }
                catch (Exception error)
                {
                    Debug.LogWarning("Couldn’t parse lesson minor version, passed version string is “" + versionString + "”, error message: “" + error.Message + "”. " + info);
                }

                if (splitVersion.Length > 2)
                {
                    try
                    {
                        patch = Convert.ToInt32(splitVersion[2]);
                    }
                    catch (Exception error)
                    {
                        Debug.LogWarning("Couldn’t parse lesson patch version, passed version string is “" + versionString + "”, error message: “" + error.Message + "”. " + info);
                    }
                }
            }
        }
    }
}
