// Stand-in for the Firebase SDK's Firebase.FirebaseApp (no Google services here): the stand-ins of this folder need
// nothing installed, so the dependency check answers Available.
using System;
using System.Threading.Tasks;

namespace Firebase
{
    public static class FirebaseApp
    {
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync()
        {
            return Task.FromResult(DependencyStatus.Available);
        }
    }

    public enum DependencyStatus
    {
        Available,
    }

    // The error a failed Firebase task carries as its inner exception.
    public class FirebaseException : Exception
    {
        public FirebaseException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
