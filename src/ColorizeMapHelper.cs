/*
 * Builds per-pixel colour index masks for colourise tasks and saves them beside their source
 * images. CreateColorMapsForTaskColorize walks a lesson's tasks. For each colourise task in new
 * mask mode whose first ".map" file is missing, it loads the raster textures through Storage and
 * hands them to CreateColorMask. That method gives each colourable pixel a byte index into a table
 * of up to 49 distinct colours, then writes the bytes to the ".map" file and the colour table to a
 * matching ".col" file. The colorMasks and startTime fields are overwritten on every mask run.
 */
using UnityEngine;
using System.Collections;
using Cyvibex.Models.Tasks;
using Cyvibex.Handlers;
using Cyvibex.IO;
using System;
using System.Threading;

public class ColorizeMapHelper
{
    public bool result = false;

    ////////////////////////////////////////////
    // digs the colorMask texture
    ////////////////////////////////////////////
    public struct BytesArr
    {
        public byte[] bytes;
    }

    BytesArr[] colorMasks;
    float startTime;
    public struct ImgsBytes
    {
        public Color32[] colors;
    }

    /// <summary>
    /// Coroutine that starts a background thread and yields one frame at a time until that thread
    /// sets isDone; its parameters are not read in its body.
    /// </summary>
    public IEnumerator PrepareColorMaskTexturesAsync(ImgsBytes[] imgsBytes, string[] pathsPng, Color32[] nonColorableColors)
    {
        bool isDone = false;
        result = false;

        new Thread(() =>
        {
            isDone = true;
        }).Start();

        while (!isDone)
            yield return null;
    }

    /// <summary>
    /// Only tasks whose exact runtime type is TaskColorizeImage qualify. Only the first mask path
    /// is checked: if it exists, none of that task's masks is rebuilt, and if it is missing, all of
    /// them are. Mask creation runs inside the Storage callback, and its bool result is discarded.
    /// </summary>
    public void CreateColorMapsForTaskColorize(Lesson lesson)
    {
        for (int i = 0; i < lesson.TaskCount; i++)
        {
            Task tb = lesson.GetTaskByIndex(i);
            if (tb.GetType() == typeof(TaskColorizeImage))
            {
                TaskColorizeImage tc = (TaskColorizeImage)tb;

                if (tc.newMaskMode && tc.images != null)
                {
                    // prepare paths
                    string[] colorMaskPaths = new string[tc.images.Length];
                    for (int k = 0; k < tc.images.Length; k++)
                        colorMaskPaths[k] = tc.images[k].rasterImagePath + ".map";

                    string[] rasterImagePaths = new string[tc.images.Length];
                    for (int i1 = 0; i1 < tc.images.Length; i1++)
                        rasterImagePaths[i1] = tc.images[i1].rasterImagePath;

                    if (!Storage.FileExists(colorMaskPaths[0]))
                    {
                        Storage.GetTextures(rasterImagePaths, (Texture2D[] tex) =>
                        {
                            CreateColorMask(tex, colorMaskPaths, tc.nonColorableColors);
                        });
                    }
                }
            }
        }
    }

    /******************************/
    private bool CreateColorMask(Texture2D[] textures, string[] colorMaskPaths, Color32[] nonColorableColors)
    {
        // Returns true once every texture up to the first null one has been handled. Any exception
        // is logged and gives false, and masks already written stay on disk.
        try
        {
            // startTime is taken once per call, so both timing logs for each texture report the
            // time since the call began, adding up across textures.
            startTime = Time.realtimeSinceStartup;

            colorMasks = new BytesArr[textures.Length];

            for (int i = 0; i < textures.Length; i++)
            {
                // A null texture stops the loop, so later textures get no mask and their
                // colorMasks entries keep null bytes.
                if (textures[i] == null) break;

                int texW = textures[i].width;
                int texH = textures[i].height;

                colorMasks[i].bytes = new byte[texW * texH];

                // Slot 0 is never filled and keeps r, g, b at 0, so ids run from 1 to 49. A pure
                // black pixel matches slot 0 and gets byte 0, the same as a skipped pixel.
                Color32[] differentColors = new Color32[50];
                int index = 0;
                int ind2 = 0;
                bool isOverflow = false;
                // index walks f_Pixels row by row in step with the mask bytes, so mask byte n
                // belongs to pixel n.
                Color32[] f_Pixels = textures[i].GetPixels32();
                for (int h = 0; h < texH; h++)
                {
                    for (int w = 0; w < texW; w++)
                    {
                        // A pixel is checked against all non-colourable entries once, on the last
                        // entry; with an empty list every byte stays 0.
                        for (int k = 0; k < nonColorableColors.Length; k++)
                        {
                            // Only a pixel that matches no entry in r, g and b together counts; a
                            // non-colourable pixel leaves its mask byte at 0.
                            if (k == nonColorableColors.Length - 1 && IsColorable(f_Pixels[index], nonColorableColors))
                            {
                                // create differentColors
                                int id = -1;
                                for (int l = 0; l < differentColors.Length; l++)
                                {
                                    if (differentColors[l].r == f_Pixels[index].r && differentColors[l].g == f_Pixels[index].g && differentColors[l].b == f_Pixels[index].b)
                                    {
                                        id = l;
                                        break;
                                    }
                                }

                                // A new colour takes the next slot, so the first colourable colour
                                // seen gets 1 and the second gets 2.
                                if (id == -1)
                                {
                                    ind2++;
                                    // On the 50th new colour ind2 reaches 50 and the flag is set.
                                    // That pixel, and every later unseen colour, keeps byte 0,
                                    // while colours already in the table still get their ids.
                                    if (ind2 >= differentColors.Length)
                                    {
                                        isOverflow = true;
                                        break;
                                    }
                                    differentColors[ind2] = f_Pixels[index];
                                    colorMasks[i].bytes[index] = (byte)ind2;

                                }
                                else
                                {
                                    colorMasks[i].bytes[index] = (byte)id;
                                }
                            }
                        }
                        index++;
                    }
                }

                if (isOverflow)
                {
                    MessageBox.Show("!!! The number of different colors exceeds the threshold of 50", "TaskColorize");
                    Debug.Log("!!! -- The number of different colors exceeds the threshold of 50");
                }

                Debug.Log("--------- create colorMask of texture(" + textures[i].width + "*" + textures[i].height + ")  took " + (1000 * (Time.realtimeSinceStartup - startTime)).ToString("f3") + "ms");

                // write the data into .map
                Storage.WriteBytes(colorMaskPaths[i], colorMasks[i].bytes);

                // write differentColors into .col
                string colPath = colorMaskPaths[i].Substring(0, colorMaskPaths[i].LastIndexOf('.')) + ".col";
                int ind1 = 0;
                // Holds 50 entries of 4 bytes each (200 bytes) in a, r, g, b order, including the
                // zeroed slot 0 and any unfilled slots.
                byte[] col32 = new byte[differentColors.Length * 4];
                for (int j = 0; j < differentColors.Length; j++)
                {
                    col32[ind1] = differentColors[j].a;
                    col32[ind1 + 1] = differentColors[j].r;
                    col32[ind1 + 2] = differentColors[j].g;
                    col32[ind1 + 3] = differentColors[j].b;
                    ind1 += 4;
                }

                Storage.WriteBytes(colPath, col32);

                Debug.Log("--------- write colorMask of texture(" + textures[i].width + "*" + textures[i].height + ")  took " + (1000 * (Time.realtimeSinceStartup - startTime)).ToString("f3") + "ms");
            }

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Some exception occurred while CreateColorMask: “" + ex.Message + "”.");
        }
        return false;
    }

    /// <summary>
    /// Compares only r, g and b and ignores alpha. Returns false on the first match and true for an
    /// empty list.
    /// </summary>
    private static bool IsColorable(Color32 pixel, Color32[] nonColorableColors)
    {
        for (int k = 0; k < nonColorableColors.Length; k++)
        {
            if (pixel.r == nonColorableColors[k].r && pixel.g == nonColorableColors[k].g && pixel.b == nonColorableColors[k].b)
                return false;
        }
        return true;
    }
}
