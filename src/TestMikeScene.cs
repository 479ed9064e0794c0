/*
 * Holds scratch experiments for a scene. Start parents a new child at local z -50 and loads a
 * Spine skeleton into it from a local resource path. The other members are standalone tests:
 * timer-driven and mouse-driven drains of an Image fill, a material cutoff ramp, a screen-capture
 * fade and text file helpers. The progress tests share the fields i, rate, timerEnable, targetTime
 * and iCountProgress, so running two of them together mixes their state.
 */
using DG.Tweening;
using Cyvibex.TaskScripts.Common;
using Cyvibex.Utils;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class TestMikeScene : MonoBehaviour
{
    public GameObject TextEffect;
    public GameObject TextPos;    
    private int iCountProgress = 0;
    public Ease easeEffect = Ease.InOutBack;
    private bool timerEnable = false;
    private float targetTime = 0.005f;
    private float rate;
    /// <summary>
    /// Shared progress fraction for test3 and test4. A left click on any collider resets it to 0,
    /// and the frame loops advance it toward 1.
    /// </summary>
    private float i = 1;
    public float timeToComplete = 2f;

    void Awake()
    {
        Debug.Log("Test scene loaded.");
    }

    void Start()
    {
        GameObject testSpine = new GameObject("TestSpine");
        testSpine.transform.SetParent(this.transform);
        testSpine.transform.localPosition = new Vector3(0,0,-50);
       SpineLoader.CreateSkeletonObjFromLocal ("Prefabs/Spine/textBoxTest/skeleton", testSpine, 1, 0, "");
    }

    public void CompareLettersAndRemove()
    {
       string lettesStr = ReadString("D:/Unity_Projects_D/Fonts/LettersForBitmap.txt");
        List<char> lettesList = new List<char>();
        // Keeps each distinct character once, in order of first appearance, so "abca" gives a, b,
        // c.
        for (int i = 0; i < lettesStr.Length; i++)
        {
            if (!lettesList.Contains(lettesStr[i]))
            {
                lettesList.Add(lettesStr[i]);
            }
        }
    }

    // Update is called once per frame
    void Update ()
	{
	}

    private void InitTimer()
    {
        // Fraction per second: with timeToComplete 2 this is 0.5, so i goes from 0 to 1 in about
        // two seconds.
        rate = 1f / timeToComplete;
    }

    private void LogProgress()
    { 
        if (timerEnable)
        {
            // Counts down and ticks at most once per frame. Each tick adds 5 and converts with the
            // natural log. A count of 5 gives ln 5 ≈ 1.61, cast to 1 percent; a count of 100 gives
            // about 4.6, cast to 4.
            targetTime -= Time.deltaTime;
            if (targetTime <= 0.0f)
            {
                targetTime = 0.005f;
                iCountProgress += 5;
                float value = Mathf.Log(iCountProgress) * 1f;
                SetProgress((int)value);
                if (value >= 100f)
                {
                    iCountProgress = 1;
                }
            }
        }
    }

    public void SetProgress(int iPercent)
    {
        // The fill drains as the percent grows: 25 gives 0.75 and 100 gives 0.
        gameObject.GetComponent<Image>().fillAmount = (1f - (iPercent/100f));
    }

    void test4()
    {
        if (Input.GetMouseButtonDown(0))
        {
            RaycastHit hit;
            Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance);
            if (hit.collider != null)
            {
                i = 0;
                timerEnable = true;
            }
        }

        if (Input.GetMouseButtonUp(1))
        {
            timerEnable = false;
            iCountProgress = 0;
            rate = 1f / timeToComplete;
            gameObject.GetComponent<Image>().fillAmount = 1.0f;
        }

        // Each active frame, i advances by rate per second. Once i passes 0.01, rate drops by
        // 0.001 per frame until it reaches 0.002, so the drain slows. The fill stops shrinking
        // once i reaches 0.95.
        if (i < 1 && timerEnable)
        {                  
            i += Time.deltaTime * rate;
            if (i > 0.01f && rate > 0.002f) { rate -= 0.001f; }
            if (i < 0.95f)
            {
                gameObject.GetComponent<Image>().fillAmount -= Time.deltaTime * rate;
            }
        }       
    }

    IEnumerator RadialProgress(float time)
    { 
        // The local rate and i hide the fields, so this coroutine ramps _Cutoff from 0 to 1 over
        // the given seconds without touching shared state.
        float rate = 1f / time;
        float i = 0f;
        while (i < 1f)
        {
            i += Time.deltaTime * rate;
            gameObject.GetComponent<Renderer>().material.SetFloat("_Cutoff", i);
            yield return null;
        }        
    }

    void test3()
    {
        if (Input.GetMouseButtonDown(0))
        {
            RaycastHit hit;
            Physics.Raycast(CyvibexController.mainCamera.ScreenPointToRay(InputS.mousePosition), out hit, CyvibexController.RayDistance);
            if (hit.collider != null)
            {
                i = 0;
            }
        }

        if (Input.GetMouseButtonUp(1))
        {
            gameObject.GetComponent<Renderer>().material.SetFloat("_Cutoff", 0);
        }

        if (i < 1)
        {
            i += Time.deltaTime * rate;           
            gameObject.GetComponent<Renderer>().material.SetFloat("_Cutoff", i);
        }       
    }

    void test1()
    {
        Texture2D screenTexter = null;
        screenTexter = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
        // Copies the whole screen into the texture and Apply uploads it. The quad built from it
        // fades out over one second and is then destroyed.
        screenTexter.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
        screenTexter.Apply();
        GameObject scrSprite = TaskUtils.CreateSpriteQuad(screenTexter, new Vector2(200,300));
        scrSprite.GetComponent<Renderer>().material.DOFade(0, 1).OnComplete(()=>{Destroy(scrSprite);});
    }

    public static string ReadString(string absolutePath)
    {
        // Returns null instead of throwing when the file is missing.
        if (File.Exists(absolutePath))
        {
            var reader = new StreamReader(absolutePath);
            string get = reader.ReadToEnd();
            reader.Close();
            return get;
        }
        else
            return null;

    }
    public static void WriteString(string absolutePath, string s)
    {
        // Creates any missing parent folders first; StreamWriter then overwrites an existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(absolutePath));
        var writer = new StreamWriter(absolutePath);
        writer.Write(s);
        writer.Close();
    }

  
}
