/*
 * Logging helpers that all route through Log(string, Color, bool), which colors messages with
 * rich-text tags in the editor and wraps them in marker strings on iOS and Android players.
 * LogDebug prints only when the EnableDebugLogs settings flag is set. LogDevWarning and
 * SendEventOnWarning also send a "warning" event carrying lesson and task ids. SendEventOnWarning
 * can also forward to the Consolation console with a stack trace.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cyvibex.Utils{
  public class Dbg{
    public static string sendedSuffix = " st:|sended|";
    public static void LogDebug(string logTxt){LogDebug(logTxt, Color.black);}
    public static void LogDebug(string logTxt, Color color){
      if(Common.Settings.HasFlag(Cyvibex.Common.Settings.EnableDebugLogs)) Log(logTxt, color);
    }
    public static void Log(string logTxt){Log(logTxt, Color.black);}
    public static void LogDevWarning(string logTxt, string errorTxt, string errorKey = "", bool forceShowOnScreen = false){
      // The <show_on_screen> prefix goes only into the logged text; stripping it afterwards cleans
      // the copy sent as addText.
      logTxt = forceShowOnScreen ? "<show_on_screen>" + logTxt : logTxt;
      Log(logTxt, Color.red);
      if(forceShowOnScreen) logTxt = logTxt.Replace("<show_on_screen>", string.Empty);
      Dictionary<string, object>eventData = new Dictionary<string, object>{
        {"text", errorTxt},
        {"key", errorKey},
        {"lessonId", Main.lastActiveLesson},
        {"taskId", Main.lastActiveTask},
        {"addText", logTxt},
        {"dev", "true"}
      };
      Main.SendEvent("warning", eventData);
    }
    /// <summary>
    /// The default new Color() is all zero, which Log treats like black, so the text gets no tags
    /// or markers.
    /// </summary>
    public static void LogShowOnScreen(string logTxt, Color col=new Color()){
      logTxt = "<show_on_screen>" + logTxt;
      Log(logTxt, col); logTxt = logTxt.Replace("<show_on_screen>", string.Empty);
    }
    public static void LogWarning(string logTxt){Log(logTxt, Color.black, true);}
    public static void LogWarning(string logTxt, Color color) { Log(logTxt, color, true); }
    public static void Log(string logTxt, Color color, bool isWarning = false){
      // Black and the all-zero default color both count as uncolored, so openTag and closeTag stay
      // empty even on mobile.
      bool isBlack = color == Color.black || color == new Color();
      bool isBuild = Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android;
      string spacer = "";
      // On mobile each listed color maps to a marker placed on both sides; for example, red gives
      // " !!!!!!! text !!!!!!! ". Unlisted colors get empty markers.
      if(isBuild){
        if(color == Color.red) spacer = " !!!!!!! ";
        if(color == Color.yellow) spacer = " !-!-!-! ";
        if(color == Color.green) spacer = " ======= ";
        if(color == Color.magenta) spacer = " ******* ";
        if(color == Color.blue) spacer = " ------- ";
        if(color == Color.cyan) spacer = " ####### ";
        if(isBlack) spacer = "   ###   ";
      }
      string htmlColorTxt = ColorUtility.ToHtmlStringRGB(color);
      string openTag = isBlack ? "" : isBuild ? spacer : "<color=#" + htmlColorTxt + ">";
      string closeTag = isBlack ? "" : isBuild ? spacer : "</color>";
      if(isWarning) Debug.LogWarning(openTag + logTxt + closeTag);
      else Debug.Log(openTag + logTxt + closeTag);
    }
    /// <summary>
    /// An empty language or zero ids fall back to the settings language and the last active lesson
    /// and task.
    /// </summary>
    public static void SendEventOnWarning(string errorText, string errorKey, string errorType, string language="", int lessonId=0, int taskId=0, string addText="", bool isSendToCrashlytics=true){
      language = string.IsNullOrEmpty(language) ? Common.Settings.Language : language;
      lessonId = lessonId == 0 ? Main.lastActiveLesson : lessonId;
      taskId = taskId == 0 ? Main.lastActiveTask : taskId;
      Dictionary<string, object> eventData = new Dictionary<string, object>{
        {"text", errorText},
        {"key", errorKey},
        {"type", errorType},
        {"setLanguage", language},
        {"lessonId", lessonId.ToString()},
        {"taskId", taskId.ToString()},
        {"addText", addText}
      };
      string stackTrace = Consolation.Console.getStackTrace("", "");
      Main.SendEvent("warning", eventData);
      if(isSendToCrashlytics) Consolation.Console.getInstance().LogWarningDetailed(errorText, errorKey, errorType, language, lessonId, taskId, addText, stackTrace, LogType.Warning);
      // The local copy ends with sendedSuffix and is logged only when forwarding is enabled.
      if(isSendToCrashlytics) LogWarning("WARN: " + errorText + ": " + errorKey + "! lssn:" + lessonId + " tsk:" + taskId + " lang:" + language + " addTxt:" + addText + sendedSuffix);
    }
  }
}
