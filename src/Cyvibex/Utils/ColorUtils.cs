/*
 * Keeps named color palettes as public static tables keyed by enums and fills them once in the
 * static constructor from hex strings. UpdateColorTheme then overwrites chosen entries for the
 * current AppConfig flavor. Because later entries are copied from earlier ones, the order of
 * assignments matters. Hex text is parsed through HexToColor32, and comma-separated RGBA text
 * through GetColorFromRGBAstr; malformed input becomes transparent black. The remaining helpers
 * turn colors back into hex, pack channels into an int, and produce random or hue-shifted colors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Cyvibex.Common;
using UnityEngine;

namespace Cyvibex.Utils
{
    /// <summary>
    /// All members are static, so the palettes and helpers are used without an instance; the base
    /// class adds nothing that this code relies on.
    /// </summary>
    public class ColorUtils : CyvibexController
    {
        /// <summary>
        /// Members after None take consecutive values from 1, so inserting or reordering a member
        /// changes the number behind every member after it.
        /// </summary>
        public enum DrawMode
        {
            None = 0,
            Wizard,
            Paint,
            PaintC,
            Fill,
            FloodFill,
            Erase,
            Print,
            Pattern,
            CustomBrush
        };

        /// <summary>
        /// The tables are public and mutable, so any caller can overwrite an entry; every reader
        /// sees that change at once.
        /// </summary>
        public static Dictionary<ButtonColors,UnityEngine.Color> buttonColors;
        public static Dictionary<CyvibexColors,UnityEngine.Color> cyvibexColors;
        public static Dictionary<ScoreColors,UnityEngine.Color> scoreColors;
        public static Dictionary<DifficultySelectorColors,UnityEngine.Color> dsColors;

        /// <summary>
        /// Runs once, before the first use of any static member. Each HexToColor result is a
        /// Color32 widened to a float Color (byte / 255). Literals with only six hex digits get
        /// full alpha.
        /// </summary>
        static ColorUtils()
        {
            buttonColors = new Dictionary<ButtonColors, UnityEngine.Color>() {
                {ButtonColors.Red,HexToColor("#e06934ff")},
                {ButtonColors.RedDisabled,HexToColor("#8e594dff")},
                {ButtonColors.Blue,HexToColor("#3eb3dfff")},
                {ButtonColors.BlueDisabled,HexToColor("#4d757aff")},
                {ButtonColors.BlueDarked,HexToColor("#048db7ff")},
                {ButtonColors.BlueLight,HexToColor("#5cc2eaff")},
                {ButtonColors.Green,HexToColor("#539b31ff")},
                {ButtonColors.GreenDisabled,HexToColor("#537541ff")},
                {ButtonColors.GreenLight,HexToColor("#11eb98")},
                {ButtonColors.Yellow,HexToColor("#ffb000ff")},
                {ButtonColors.YellowDisabled,HexToColor("#ba9242ff")},
                {ButtonColors.Gray,HexToColor("#87827bff")},
                {ButtonColors.Black,HexToColor("#333333ff")},
                {ButtonColors.Brown,HexToColor("#85654Eff")},
                {ButtonColors.White,HexToColor("#ffffffff")},
                {ButtonColors.Pink,HexToColor("#f06292ff")},
                {ButtonColors.PinkL,HexToColor("#f8a5c2ff")},
                {ButtonColors.Purple,HexToColor("#8e5ec8ff")},
                {ButtonColors.BlueTransp,HexToColor("#3eb3df80")},
                {ButtonColors.RedTransp,HexToColor("#e0693480")},
                {ButtonColors.Default,HexToColor("#e06934ff")}, //same as red
                {ButtonColors.Alternative,HexToColor("#3eb3dfff")} //same as blue
            };

            // Entries marked 'same as' hold separate parsed values, so they do not follow the
            // entry they match if that entry changes later. UpdateColorTheme reassigns many of
            // them directly.
            cyvibexColors = new Dictionary<CyvibexColors, UnityEngine.Color>() {
                {CyvibexColors.Red,HexToColor("#e06934ff")},
                {CyvibexColors.Blue,HexToColor("#3eb3dfff")},
                {CyvibexColors.BlueLight,HexToColor("#5cc2eaff")},
                {CyvibexColors.Green,HexToColor("#2c8717ff")},
                {CyvibexColors.Yellow,HexToColor("#ffce00ff")},
                {CyvibexColors.White,HexToColor("#ffffffff")},
                {CyvibexColors.ShadeWhite,HexToColor("#fff0e3ff")},
                {CyvibexColors.WhiteTransp,HexToColor("#ffffff4c")},
                {CyvibexColors.ColdGray,HexToColor("#818987ff")},
                {CyvibexColors.WarmGray,HexToColor("#87827bff")},
                {CyvibexColors.Black,HexToColor("#333333ff")},
                {CyvibexColors.DarkBlack,HexToColor("#111111ff")},
                {CyvibexColors.BlackTransp,HexToColor("#1919198c")},
                {CyvibexColors.Brown,HexToColor("#85654Eff")},
                {CyvibexColors.DarkBrown,HexToColor("#68584Dff")},
                {CyvibexColors.BrownTransp,HexToColor("#6C4C3C45")},
                {CyvibexColors.ColdBrown,HexToColor("#897971ff")},
                {CyvibexColors.WarmBrown,HexToColor("#936A4Fff")},
                {CyvibexColors.Cyan,HexToColor("#3BABA9ff")},

                {CyvibexColors.TextDefault,HexToColor("#333333")},
                {CyvibexColors.TextDisabled,HexToColor("#808080")},
                {CyvibexColors.TextDark,HexToColor("#111111")},
                {CyvibexColors.TextAlternative,HexToColor("#666666")},
                {CyvibexColors.TextInverse,HexToColor("#FFFFFF")},
                {CyvibexColors.TextHeader,HexToColor("#333333")},

                {CyvibexColors.ThumbBorder,HexToColor("#FFFFFF")},
                {CyvibexColors.ThumbSelectedBorder,HexToColor("#3BABA9")},

                {CyvibexColors.TaskDone,HexToColor("#ffce00")},
                {CyvibexColors.TaskUncovered,HexToColor("#87827bff")},
                {CyvibexColors.TaskClosed,HexToColor("#87827b50")},
                {CyvibexColors.TaskHighlight,HexToColor("#FFFFFF")},

                {CyvibexColors.PanelGradientStart,HexToColor("#FCEAC800")},
                {CyvibexColors.PanelGradientEnd,HexToColor("#D9B378")},

                {CyvibexColors.DefaultBackground,HexToColor("#fff0e3ff")},
                {CyvibexColors.NaviButtonHighlight,HexToColor("#fffffff")},
                {CyvibexColors.AchievementIconBack,HexToColor("FFC786")},

                {CyvibexColors.InputTextDefaultBack,new Color(1f,1f,1f,0.4f)},

                {CyvibexColors.DragHandle,HexToColor("#85654E80")}, //brown

                {CyvibexColors.ProgressIndicator,HexToColor("#3eb3dfff")},
                {CyvibexColors.ProgressBack,HexToColor("#87827bff")}, //warmGray

                {CyvibexColors.DrawMenuDefault,HexToColor("#85654eff")}, //brown
                {CyvibexColors.DrawMenuDisabled,HexToColor("#cfb099ff")},


                {CyvibexColors.MediaIconTitle,HexToColor("#ffffff")},
                {CyvibexColors.MediaIconDescription,HexToColor("#f8d7a3ff")},


                {CyvibexColors.LSS_back,HexToColor("#fff0e3ff")}, //same as shadewhite
                {CyvibexColors.LSS_selected,HexToColor("#ffffffff")}, //same as white
                {CyvibexColors.LSS_done,HexToColor("#fced1eff")},
                {CyvibexColors.LSS_border,HexToColor("#85654Eff")}, //same as brown
                {CyvibexColors.LSS_icon,HexToColor("#85654Eff")}, //same as brown
                {CyvibexColors.LSS_uncovered,HexToColor("#87827bff")} ,//same as warmGray
                {CyvibexColors.LSS_selector,HexToColor("#87827bff")}, //same as warmGray
                {CyvibexColors.LSS_doneStar,HexToColor("#fced1eff")}, //same as LSS_done
                {CyvibexColors.LSS_doneStar4Kids,HexToColor("#e57528ff")},

                {CyvibexColors.ThumbDownloaded,HexToColor("#FFFFFF")},
                {CyvibexColors.ThumbText,HexToColor("#FFFFFF")},
                {CyvibexColors.HeatCustom_5,HexToColor("#ff9f37ff")},

                {CyvibexColors.Transparent,HexToColor("#00000000")},
                {CyvibexColors.BtnShadow,HexToColor("#00000040")},
                {CyvibexColors.ButtonBlueFace,HexToColor("#3eb3dfff")},
                {CyvibexColors.Orange,HexToColor("#f28c28ff")},
                {CyvibexColors.OrangeS,HexToColor("#e57528ff")},
                {CyvibexColors.DarkOrange,HexToColor("#d2691eff")},
                {CyvibexColors.DarkGreen,HexToColor("#1f5e10ff")},
                {CyvibexColors.GreenDk,HexToColor("#23691bff")},
                {CyvibexColors.VeryLightGreen,HexToColor("#b8f5a0ff")},
                {CyvibexColors.OverlayGreenBg,HexToColor("#8fd16aff")},
                {CyvibexColors.GreyBrown,HexToColor("#8a7d70ff")},
                {CyvibexColors.Gray0,HexToColor("#808080ff")},
                {CyvibexColors.RedText,HexToColor("#d83a1eff")},
                {CyvibexColors.YellowText,HexToColor("#f0b502ff")},
                {CyvibexColors.LightYellow,HexToColor("#fff6c2ff")},
                {CyvibexColors.MainUI,HexToColor("#85654Eff")}, //same as brown
                {CyvibexColors.SelGlow,HexToColor("#fff6a0ff")}
            };

            // Score colors are left untouched by UpdateColorTheme and keep these values for every
            // flavor.
            scoreColors = new Dictionary<ScoreColors, UnityEngine.Color>() {
                {ScoreColors.Yellow,HexToColor("#fced1eff")},
                {ScoreColors.White,HexToColor("#ffffffff")},
                {ScoreColors.ColdGray,HexToColor("#8ea3acff")}
            };

            // Built from cyvibexColors, so that table must be filled first; these are copies and
            // are not updated when the source entries change, which is why UpdateColorTheme
            // reassigns them.
            dsColors = new Dictionary<DifficultySelectorColors, UnityEngine.Color>() {
                {DifficultySelectorColors.LevelBack,cyvibexColors[CyvibexColors.Brown]},
                {DifficultySelectorColors.LevelText,cyvibexColors[CyvibexColors.White]},
                {DifficultySelectorColors.LevelTextSelected,cyvibexColors[CyvibexColors.Yellow]},
                {DifficultySelectorColors.LevelTextDisabled, cyvibexColors[CyvibexColors.BlackTransp]},               
                {DifficultySelectorColors.PanelText,cyvibexColors[CyvibexColors.TextDefault]},
                {DifficultySelectorColors.PanelTextHighlighted,cyvibexColors[CyvibexColors.Blue]},
                {DifficultySelectorColors.SwipeButton,cyvibexColors[CyvibexColors.Brown]*new Vector4(1f,1f,1f, 0.5f)}
            };
        }

        /// <summary>
        /// Must run after the static constructor has filled the tables, and again whenever
        /// AppConfig.flavor changes, since it only overwrites entries. Base colors are assigned
        /// first, then entries copied from them, then dsColors. Moving a derived line above its
        /// source would copy the old value.
        /// </summary>
        public static void UpdateColorTheme() {
            bool isBibleTime = AppConfig.flavor == AppConfig.Flavor.BibleTime;
            // The flavor holds a single value, so at most one of these flags is true. When neither
            // is true, every ternary below falls through to its last branch.
            bool isGod4Kids = AppConfig.flavor == AppConfig.Flavor.ElriRa;

            // Each nested ternary checks isGod4Kids first, then isBibleTime, then the default. Hex
            // strings work with or without '#', because HexToColor32 strips it.
            buttonColors[ButtonColors.Red] = HexToColor(isGod4Kids ? "E73958" : isBibleTime ? "ffffffff" : "e25700");
            // In the BibleTime flavor the disabled button colors are the same white as the enabled
            // ones, only with a lower alpha byte.
            buttonColors[ButtonColors.RedDisabled] = HexToColor(isGod4Kids ? "815460" : isBibleTime ? "ffffff90" : "B5795F");

            buttonColors[ButtonColors.Blue] = HexToColor(isGod4Kids ? "358CFD" : isBibleTime ? "ffffffff" : "3BABA9");
            buttonColors[ButtonColors.BlueDisabled] = HexToColor(isGod4Kids ? "3E6F95" : isBibleTime ? "ffffff90" : "89AEAD");

            buttonColors[ButtonColors.Yellow] = HexToColor(isGod4Kids ? "FFD145" : isBibleTime ? "ffffffff" : "#F0B502");
            buttonColors[ButtonColors.YellowDisabled] = HexToColor(isGod4Kids ? "F1DEA5" : isBibleTime ? "ffffff90" : "CDA247");

            buttonColors[ButtonColors.Green] = HexToColor(isBibleTime ? "ffffffff" : "#539b31ff");
            buttonColors[ButtonColors.GreenDisabled] = HexToColor(isBibleTime ? "ffffff90" : "#537541ff");

            // Gray and WarmGray get the same value for every flavor.
            buttonColors[ButtonColors.Gray] = HexToColor("B5A895");

            // These four base colors must be set before LevelColor is called further down, because
            // LevelColor reads them from this table.
            cyvibexColors[CyvibexColors.Red]= HexToColor(isGod4Kids ? "FB1853" : isBibleTime ? "#FB5058" : "e25700");
            cyvibexColors[CyvibexColors.Blue] = HexToColor(isGod4Kids ? "358CFD" : isBibleTime ? "#2E55A5" : "00aca9");
            cyvibexColors[CyvibexColors.Yellow] = HexToColor(isGod4Kids ? "FFD145": isBibleTime ?  "#FF9F37" : "#F0B502");
            cyvibexColors[CyvibexColors.Green] = HexToColor(isBibleTime ? "#009C77" : "#2c8717");

            cyvibexColors[CyvibexColors.ShadeWhite] = isBibleTime ? HexToColor("FFFFFF") : HexToColor("FCEAC8");
            cyvibexColors[CyvibexColors.WarmGray] = HexToColor("B5A895");

            cyvibexColors[CyvibexColors.TextDefault] = isGod4Kids ? HexToColor("2A5183") : isBibleTime ? HexToColor("#4d4d4d") : cyvibexColors[CyvibexColors.Brown];
            cyvibexColors[CyvibexColors.TextDisabled] = isGod4Kids ? HexToColor("2A5183") : HexToColor("9A8779");
            // These copy entries that this method does not change, so the result is the same for
            // every flavor.
            cyvibexColors[CyvibexColors.TextDark] = cyvibexColors[CyvibexColors.DarkBrown];
            cyvibexColors[CyvibexColors.TextAlternative] = cyvibexColors[CyvibexColors.ColdBrown];
            cyvibexColors[CyvibexColors.TextInverse] = cyvibexColors[CyvibexColors.White];
            cyvibexColors[CyvibexColors.TextHeader] = cyvibexColors[CyvibexColors.Brown];

            // The thumb border in the BibleTime flavor reuses HeatCustom_5, and in the other
            // flavors ThumbDownloaded.
            cyvibexColors[CyvibexColors.ThumbBorder] = cyvibexColors[isBibleTime ? CyvibexColors.HeatCustom_5 : CyvibexColors.ThumbDownloaded];
            cyvibexColors[CyvibexColors.ThumbSelectedBorder] = isGod4Kids ? cyvibexColors[CyvibexColors.Red] : isBibleTime ? HexToColor("#eeeeee") : cyvibexColors[CyvibexColors.White];

            cyvibexColors[CyvibexColors.TaskDone] = HexToColor("FFE12F");
            cyvibexColors[CyvibexColors.TaskUncovered] = HexToColor("DCCCAFFF");
            // Reads ShadeWhite after its reassignment a few lines above, so closed tasks follow
            // the flavor's shade.
            cyvibexColors[CyvibexColors.TaskClosed] = cyvibexColors[CyvibexColors.ShadeWhite];
            cyvibexColors[CyvibexColors.TaskHighlight] = cyvibexColors[CyvibexColors.White];
            cyvibexColors[CyvibexColors.PanelGradientStart] = HexToColor(isBibleTime ? "ffffff" : "FCEAC800");
            cyvibexColors[CyvibexColors.PanelGradientEnd] = HexToColor(isBibleTime ? "f4f4f4" : "D9B378");

            cyvibexColors[CyvibexColors.DefaultBackground] = HexToColor(isGod4Kids? "36A7DF" : "#fff0e3ff");
            cyvibexColors[CyvibexColors.NaviButtonHighlight] = isGod4Kids ? cyvibexColors[CyvibexColors.Red] : HexToColor("#ffffff");

            cyvibexColors[CyvibexColors.AchievementIconBack] = HexToColor("FFC786");

            cyvibexColors[CyvibexColors.InputTextDefaultBack] = new Color(1f, 1f, 1f, 0.4f);

            // Multiplying by (1,1,1,0.5) converts the Vector4 to a Color and scales only alpha.
            // Brown's alpha of 1 becomes 0.5, and RGB stays the same.
            cyvibexColors[CyvibexColors.DragHandle] = isGod4Kids ? cyvibexColors[CyvibexColors.Blue] : cyvibexColors[CyvibexColors.Brown] * new Vector4(1f, 1f, 1f, 0.5f);
            // In the BibleTime flavor, progress takes the difficulty color from LevelColor at the
            // moment of the call. It does not update if the difficulty setting changes later,
            // until this method runs again.
            cyvibexColors[CyvibexColors.ProgressIndicator] = isGod4Kids ? cyvibexColors[CyvibexColors.Red] : isBibleTime ? LevelColor() : cyvibexColors[CyvibexColors.Blue];
            cyvibexColors[CyvibexColors.ProgressBack] = isGod4Kids ? cyvibexColors[CyvibexColors.TextDefault] : isBibleTime ? HexToColor("#eeeeee") : cyvibexColors[CyvibexColors.Brown];

            cyvibexColors[CyvibexColors.DrawMenuDefault] = cyvibexColors[CyvibexColors.Brown];
            cyvibexColors[CyvibexColors.DrawMenuDisabled] = HexToColor("CFB099");

            // The constructor does not create ResultStarBorder; the indexer adds it here. Reading
            // it before this method has run throws KeyNotFoundException.
            cyvibexColors[CyvibexColors.ResultStarBorder] = cyvibexColors[isGod4Kids ? CyvibexColors.Blue : CyvibexColors.Brown];

            // Reads TaskUncovered, so it must stay after the TaskUncovered assignment above.
            cyvibexColors[CyvibexColors.LSS_uncovered] = isGod4Kids ? HexToColor("#e57528") : isBibleTime ? HexToColor("#9d9d9d") : cyvibexColors[CyvibexColors.TaskUncovered];
            cyvibexColors[CyvibexColors.LSS_selector] = isBibleTime ? HexToColor("#eeeeee") : cyvibexColors[CyvibexColors.TaskUncovered];
            cyvibexColors[CyvibexColors.LSS_back] = isGod4Kids ? HexToColor("FFFFFF") : isBibleTime? HexToColor("#ffffff") : cyvibexColors[CyvibexColors.ShadeWhite];
            cyvibexColors[CyvibexColors.LSS_selected] = HexToColor("FFFFFF");
            cyvibexColors[CyvibexColors.LSS_done] = HexToColor(isGod4Kids ? "e57528" : isBibleTime?  "#ff9f37" : "#fced1eff");
            cyvibexColors[CyvibexColors.LSS_border] = HexToColor(isGod4Kids ? "#e57528" : isBibleTime ? "#4d4d4d" : "#85654Eff");
            cyvibexColors[CyvibexColors.LSS_icon] = isGod4Kids ? HexToColor("#e57528"):isBibleTime ? HexToColor("#4d4d4d"): HexToColor("#85654Eff");

            // dsColors entries are reassigned here because the constructor only copied values and
            // never linked them to the cyvibexColors entries.
            dsColors[DifficultySelectorColors.LevelBack] = isBibleTime ? HexToColor("#eeeeee") : cyvibexColors[CyvibexColors.Brown];
            dsColors[DifficultySelectorColors.LevelText] = isBibleTime ? cyvibexColors[CyvibexColors.TextDefault] : cyvibexColors[CyvibexColors.White];
            dsColors[DifficultySelectorColors.LevelTextSelected] = isBibleTime ? LevelColor() : cyvibexColors[CyvibexColors.Yellow];
            // Reads LevelText from the line above, so the two lines must keep this order. The
            // result keeps the base RGB and multiplies its alpha by 0.35, e.g. 1.0 becomes 0.35.
            dsColors[DifficultySelectorColors.LevelTextDisabled] = (isBibleTime? dsColors[DifficultySelectorColors.LevelText] :cyvibexColors[CyvibexColors.BlackTransp]) * new Vector4(1f, 1f, 1f, 0.35f);      
            dsColors[DifficultySelectorColors.PanelText] = cyvibexColors[CyvibexColors.TextDefault];
            dsColors[DifficultySelectorColors.PanelTextHighlighted] = isBibleTime ? LevelColor() : cyvibexColors[CyvibexColors.Blue];
            dsColors[DifficultySelectorColors.SwipeButton] = (isBibleTime? cyvibexColors[CyvibexColors.TextDefault] : cyvibexColors[CyvibexColors.Brown]) * new Vector4(1f, 1f, 1f, 0.5f);
        }



        /// <summary>
        /// Maps Settings.LevelOfDifficulty to a base color: 0 Yellow, 1 Red, 2 Green, 3 Blue. It
        /// reads the live table, so the result depends on whether UpdateColorTheme has already run.
        /// </summary>
        public static UnityEngine.Color LevelColor() {
            switch (Cyvibex.Common.Settings.LevelOfDifficulty) {
                case 0: return cyvibexColors[CyvibexColors.Yellow];
                case 1: return cyvibexColors[CyvibexColors.Red];
                case 2: return cyvibexColors[CyvibexColors.Green];
                case 3: return cyvibexColors[CyvibexColors.Blue];
            }
            // Any other difficulty value, negative or above 3, falls back to Blue.
            return cyvibexColors[CyvibexColors.Blue];
        }


        /// <summary>
        /// Returns the Color32 from HexToColor32, converted implicitly to a float Color. The tag
        /// only ends up in the warning log.
        /// </summary>
        public static UnityEngine.Color HexToColor(string hex, string tag = "")
        {
            return HexToColor32(hex, tag);
        }

        /// <summary>
        /// Accepts 'rrggbb' or 'rrggbbaa', with or without '#'. Invalid text is logged and returns
        /// a default Color32, which is transparent black.
        /// </summary>
        public static UnityEngine.Color32 HexToColor32(string hex, string tag = "")//#rrggbbaa
        {
            // Null or empty text becomes fully transparent black without a warning, unlike other
            // malformed input.
            if (string.IsNullOrEmpty(hex)) {
                hex = "#00000000";
            }

            bool error = false;
            // Removes every '#' in the string, not only a leading one.
            hex = hex.Replace("#", "");
            // Fewer than six characters, or any character that is not a hex digit, sends the input
            // to the error branch. Past this check, every two-character slice parses.
            error = hex.Length < 6 || !OnlyHexInString(hex);

            if (error)
            {
                string lastId = Main.lastActiveTask.ToString();
                Dbg.LogDevWarning("HexToColor32 : string is not html Color! = '" + hex + "' taskId = " + tag,"strNotHtmlColor",hex,true);
                // The default Color32 has all channels 0, so a bad value shows up as invisible
                // rather than throwing.
                return new UnityEngine.Color32();
            }
            else { 
                // Channels are read as fixed pairs: 'e06934' gives r=0xE0 (224), g=0x69 (105),
                // b=0x34 (52).
                byte r = 255;
                byte.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out r);
                byte g = 255;
                byte.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out g);
                byte b = 255;
                byte.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out b);

                byte a = 255;
                // Alpha is read only when the string is exactly eight characters long. Any other
                // valid length, such as 6 or 7, keeps alpha at 255, and characters past the eighth
                // are ignored.
                if (hex.Length == 8)
                {
                    byte.TryParse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber, null, out a);
                }

                return new UnityEngine.Color32(r, g, b, a);
            }
        }

        /// <summary>
        /// Returns true only if the whole string is one or more hex digits. It returns false for
        /// empty input and for text with spaces or a '#' left in it.
        /// </summary>
        public static bool OnlyHexInString(string test)
        {
            // A new Regex is built on every call. \A and \Z anchor the match to the whole string.
            var r = new Regex(@"\A\b[0-9a-fA-F]+\b\Z");
            return r.IsMatch(test);
        }

        /// <summary>
        /// Accepts either four comma-separated integers or a hex string. Null or empty input
        /// returns transparent black.
        /// </summary>
        public static Color GetColorFromRGBAstr(string taskItemsFontColor,string logTag = "") {
            Color32 c = new Color32();

            if (!string.IsNullOrEmpty(taskItemsFontColor))
            {
                // RemoveEmptyEntries drops blank parts, so '255,,0,0,255' still has four parts and
                // takes the RGBA path.
                string[] split = taskItemsFontColor.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);

                // Exactly four parts are read as r, g, b, a in the range 0–255. Any other count is
                // handed to the hex parser together with the log tag.
                if (split.Length == 4)
                {
                    // int.TryParse writes 0 when it fails, so an unparsable part becomes 0 and not
                    // the initial 255.
                    int input = 255;
                    int.TryParse(split[0], out input);
                    // Clamping keeps the byte casts below from wrapping. For example,
                    // '300,-5,128,255' becomes (255,0,128,255).
                    input = Mathf.Clamp(input, 0, 255);

                    int input2 = 255;
                    int.TryParse(split[1], out input2);
                    input2 = Mathf.Clamp(input2, 0, 255);
                    
                    int input3 = 255;
                    int.TryParse(split[2], out input3);
                    input3 = Mathf.Clamp(input3, 0, 255);
                    
                    int input4 = 255;
                    int.TryParse(split[3], out input4);
                    input4 = Mathf.Clamp(input4, 0, 255);

                    c.r = (byte)input;
                    c.g = (byte)input2;
                    c.b = (byte)input3;
                    c.a = (byte)input4;
                }
                else { 
                    // A string such as '#e06934ff' falls through to this line, and so does a list
                    // with the wrong count, such as '1,2,3'. Such a list then fails hex
                    // validation, gets logged and returns transparent black.
                    c = HexToColor32(taskItemsFontColor, logTag);
                }
            }

            return c;
        }

        /// <summary>
        /// Always writes eight uppercase digits including alpha. For example, (224,105,52,255)
        /// gives '#E06934FF', which HexToColor32 reads back to the same bytes.
        /// </summary>
        public static string ColorToHex(Color32 color, bool numberSign = true)
        {
            return (numberSign ? "#" : "")
                + color.r.ToString("X2")
                + color.g.ToString("X2")
                + color.b.ToString("X2")
                + color.a.ToString("X2");
        }

        /// <summary>
        /// Packs the channels as 0xAARRGGBB. For example, argb(255,16,32,48) is 0xFF102030, which
        /// is negative as an int because bit 31 is set. The arguments are not masked, so each one
        /// needs to be in 0–255 or it spills into the neighbouring byte.
        /// </summary>
        public static int argb(int alpha, int red, int green, int blue) {
            return (alpha << 24) | (red << 16) | (green << 8) | blue;
        }

        /// <summary>
        /// Fixes saturation and value at 1, since Random.Range(1,1) returns 1, so only the hue
        /// varies. A call with one Vector2 argument resolves to this overload rather than the one
        /// with optional parameters.
        /// </summary>
        public static UnityEngine.Color RandomColor(UnityEngine.Vector2 hueRange)//hueRange ej : new Vector2(0f, 1f)
        {
            return RandomColor(hueRange, UnityEngine.Vector2.one, UnityEngine.Vector2.one);
        }

        /// <summary>
        /// Each range is an (x, y) pair of bounds in 0–1 passed to Random.Range. Alpha is always 1,
        /// because HSVToRGB produces an opaque color.
        /// </summary>
        public static UnityEngine.Color RandomColor(UnityEngine.Vector2 hueRange = new UnityEngine.Vector2(), UnityEngine.Vector2 satRange = new UnityEngine.Vector2(),UnityEngine.Vector2 valRange = new UnityEngine.Vector2())//hueRange ej : new Vector2(0f, 1f)
        {
            // A zero vector, including an omitted argument, is replaced by (0,1), the full range.
            // An explicit (0,0) range therefore cannot be requested.
            hueRange = hueRange == new UnityEngine.Vector2()? UnityEngine.Vector2.up : hueRange;
            satRange = satRange == new UnityEngine.Vector2() ? UnityEngine.Vector2.up : satRange;
            valRange = valRange == new UnityEngine.Vector2() ? UnityEngine.Vector2.up : valRange;

            return UnityEngine.Color.HSVToRGB(UnityEngine.Random.Range(hueRange.x, hueRange.y), UnityEngine.Random.Range(satRange.x, satRange.y), UnityEngine.Random.Range(valRange.x, valRange.y));
        }

        /// <summary>
        /// Rotates the hue of a color by step, keeping its saturation and value.
        /// </summary>
        public static UnityEngine.Color RainbowColor(UnityEngine.Color from, float step) {

            float hue, s, v;
            UnityEngine.Color.RGBToHSV(from, out hue, out s, out v);

            // Step is clamped to 0–1 and the hue wraps once. For example, hue 0.9 with step 0.2
            // gives 1.1, which becomes 0.1.
            hue += UnityEngine.Mathf.Clamp(step,0f,1f);
            if (hue > 1f) {
                hue -= 1f;
            }

            // HSVToRGB returns alpha 1, so the alpha of the input color is not carried over.
            return UnityEngine.Color.HSVToRGB(hue, s, v);
        }
    }
}
