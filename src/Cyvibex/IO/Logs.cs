/*
 * Sends support logs to the backend through Backend's upload helpers. UploadLogFiles walks the
 * persistent data folder, subfolders included, and sends each .log file as its own attachment
 * request. SendExtendedLog posts a type and a text as plain fields. Both attach the same device
 * fields and token headers, and both report the outcome only through Debug output.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Cyvibex.Net;
using UnityEngine;

namespace Cyvibex.IO
{
    /// <summary>Sends the app's log files and long test logs to the backend for support.</summary>
    public static class Logs
    {
        const string UploadPath = "/api/logs/upload";
        const string ExtendedLogPath = "/api/logs/extended";

        /// <summary>
        /// A new dictionary is built on each call, so callers can add to it without affecting each
        /// other; the device identifier, platform name and app version go with every upload.
        /// </summary>
        static Dictionary<string, string> DeviceFields()
        {
            return new Dictionary<string, string> {
                { "device", SystemInfo.deviceUniqueIdentifier },
                { "platform", PlatformAPIs.PlatformName() },
                { "version", Application.version }
            };
        }

        /// <summary>Uploads every *.log file kept in the app's data folder, one request each.</summary>
        public static void UploadLogFiles()
        {
            string[] files = Directory.GetFiles(Application.persistentDataPath, "*.log", SearchOption.AllDirectories);
            if (files.Length == 0)
            {
                Debug.Log("Logs: no log files in " + Application.persistentDataPath);
                return;
            }
            foreach (var file in files)
            {
                string name = Path.GetFileName(file);
                // name is captured per iteration, so each callback logs its own file; the whole
                // file is read into memory before it is sent.
                Backend.SendAttachment("log", DeviceFields(), File.ReadAllBytes(file), name, UploadPath, Backend.GetTokenHeaders(),
                    (ok, err) => Debug.Log("Logs: " + name + (ok ? " uploaded" : " not uploaded: " + err)));
            }
        }

        public static void SendExtendedLog(string type, string text)
        {
            var fields = new Dictionary<string, object> { { "type", type }, { "text", text } };
            // fields holds object values, so the string device fields are copied in one by one
            // after type and text rather than passed as they are.
            foreach (var pair in DeviceFields()) fields[pair.Key] = pair.Value;
            Backend.SendSomeFields(fields, ExtendedLogPath, null, Backend.GetTokenHeaders(),
                (ok, err) => { if (!ok) Debug.LogWarning("Logs: " + type + " log not sent: " + err); });
        }
    }
}
