/*
 * Both methods return null, so callers always get no commit hash or branch name.
 */
using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace Cyvibex.Utils
{
    internal class GitUtil
    {
        public static string GetLatestCommitHash() => null;
        public static string GetCurrentBranchName() => null;
    }
}
