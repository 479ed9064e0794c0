using System;

#if UNITY_EDITOR
using UnityEditor;
#endif

using UnityEngine;
using System.IO;
using Cyvibex.Common;

namespace Cyvibex.Utils
{
    public class CommonUtils : MonoBehaviour
    {
        public static String GetTMProFontName() {

            string tmpFontName = "Fonts/NotoSans-Bold SDF";

            return tmpFontName;
        }


        public static string GetAudioFormatExtension() {

            if (PlatformAPIs.isMP3AudioNotSupported())
            {
                return "ogg";
            }
            else {
                return "mp3";
            }
        }

        public static bool IsWebPlatform() {

#if UNITY_WEBGL
			return true;
#else
            return false;
#endif
        }

        public static string GetProjectDirectory()
        {
            #if UNITY_EDITOR
            return Directory.GetCurrentDirectory().Replace("\\", "/") + "/";
            #else
            return null;
            #endif                       
        }
    }
}
