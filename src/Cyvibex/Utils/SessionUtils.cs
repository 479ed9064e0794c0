/*
 * Produces a device fingerprint: the SHA-256 of the UTF-8 device identifier, written as 64
 * lowercase hex characters.
 */
using UnityEngine;
using System.Security.Cryptography;

namespace Cyvibex.Utils
{
    public class SessionUtils
    {
        public static string DeviceHash
        {
            get
            {
                string deviceUniqueIdentifier = SystemInfo.deviceUniqueIdentifier;

                byte[] byteContents = new System.Text.UTF8Encoding().GetBytes(deviceUniqueIdentifier);
                byte[] hashText = new SHA256Managed().ComputeHash(byteContents);

                string hashString = "";
                for (int i = 0; i < hashText.Length; i++)
                {
                    // Each byte becomes two digits; PadLeft turns a value such as 0x0A from "a"
                    // into "0a".
                    hashString += System.Convert.ToString(hashText[i], 16).PadLeft(2, '0');
                }
                return hashString;
            }
        }
    }
}
