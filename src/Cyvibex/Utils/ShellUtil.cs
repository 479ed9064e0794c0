/*
 * Never runs a command: Run only logs a warning naming the command and returns null.
 */
using System.Diagnostics;

namespace Cyvibex.Utils
{
    public class ShellUtil
    {
        public static string Run(string cmd, string args)
        {
            string result = null;
            
            UnityEngine.Debug.LogWarning("Tried to run ‘" + cmd + " " + args + "’, but running shell commands allowed only in Unity editor!");
            
            return result;
        }
    }
}
