/*
 * Animates a speaker icon and three wave sprites. With SoundOnVisual on, Update sums the listener
 * output samples and maps their log10 to MicLoudness. With it off, every 0.4 s it blinks the
 * speaker while the background audio is muted but playing, or dims it otherwise. The waves get
 * alpha clamped to 0.3–1 from MicLoudness times 1, 1.5 and 2 unless SetWaveDisable froze them.
 */
using UnityEngine;

public class ButtonAudioVisual : CyvibexController
{

    public int detail = 512;
    private float amplitude = 0.5f;
    private float MicLoudness;
    private tk2dSlicedSprite wave0;
    private tk2dSlicedSprite wave1;
    private tk2dSlicedSprite wave2;
    private Transform tSpeaker;
    private Color wave0Color, wave1Color, wave2Color;
    private tk2dBaseSprite sprSpeaker;
    private bool _enabled = true;
    /// <summary>
    /// Off dims the speaker to half alpha. Both states call InitVisual(true), so the component
    /// stays enabled and Update takes the blink path when off.
    /// </summary>
    public bool SoundOnVisual
    {
        get { return _enabled; }
        set
        {
            _enabled = value;
            Color sprColor = sprSpeaker.color;
            if (_enabled)
            {
                sprColor.a = 1f;
            }
            else
            {
                sprColor.a = 0.5f;
            }
            sprSpeaker.color = sprColor;
            InitVisual(true);
        }
    }
    private string showInGUI = "";
    private bool bDoSound;
    void Awake()
    {
        tSpeaker = transform.Find("speaker");
        Transform tWave0 = tSpeaker.Find("wave_1");
        // The waves are optional; only wave0 is null-checked before all three are written.
        if (tWave0 != null)
        {
            wave0 = tWave0.GetComponent<tk2dSlicedSprite>();
            wave1 = tSpeaker.Find("wave_2").GetComponent<tk2dSlicedSprite>();
            wave2 = tSpeaker.Find("wave_3").GetComponent<tk2dSlicedSprite>();
        }
        wave0Color = new Color(1, 1, 1, 1);
        wave1Color = new Color(1, 1, 1, 1);
        wave2Color = new Color(1, 1, 1, 1);
        sprSpeaker = tSpeaker.GetComponent<tk2dBaseSprite>();
    }

    /// <summary>
    /// Hides or shows the speaker and waves (alpha 0.3 when shown) and enables or disables this
    /// component, which stops or resumes Update.
    /// </summary>
    public void InitVisual(bool active)
    {
        Color sprColor = tSpeaker.GetComponent<tk2dSlicedSprite>().color;
        float number = 0.0f;
        if (active)
        {
            sprColor.a = 1.0f;
            number = 0.3f;
        }
        else
        {
            sprColor.a = 0.0f;
            number = 0.0f;
        }
        wave2Color.a = number;
        wave1Color.a = number;
        wave0Color.a = number;
        if (wave0 != null)
        {
            wave0.color = wave0Color;
            wave1.color = wave1Color;
            wave2.color = wave2Color;
        }
        tSpeaker.GetComponent<tk2dSlicedSprite>().color = sprColor;
        this.enabled = active;
    }

    private float timeT;
    private bool isPause = false;
    private bool showTest = false;
    // Update is called once per frame
    void Update()
    {
        if (_enabled)
        {
            float[] data = new float[detail];
            AudioListener.GetOutputData(data, 0);
            float v = 0.0f;
            for (int i = 0; i < data.Length; i++)
            {
                v += System.Math.Abs(data[i]);
            }

            // The tolerance guards log10 against zero; below it MicLoudness keeps its last value.
            // For example, v = 10 gives 1 × 0.5 = 0.5, so the wave alphas become 0.5, 0.75 and 1.
            if (v > TOLERANCE)
            {
                MicLoudness = Mathf.Log10(v) * amplitude;
            }
        }
        else
        {
            timeT += Time.deltaTime;
            if (timeT > 0.4f)
            {
                Color color = sprSpeaker.color;
                // Alternates each tick between full alpha with loudness 0.95 and half alpha with
                // 0.1, so the waves pulse between 0.95/1/1 and 0.3 for all three.
                if (backgroundAudio.isMuteAll && backgroundAudio.IsPlaying())
                {
                    if (bDoSound)
                    {
                        color.a = 1.0f;
                        MicLoudness = 0.95f;
                        bDoSound = false;
                    }
                    else
                    {
                        color.a = 0.5f;
                        MicLoudness = 0.1f;
                        bDoSound = true;
                    }
                }
                else
                {
                    color.a = 0.5f;
                    MicLoudness = 0.0f;
                    bDoSound = true;
                }
                sprSpeaker.color = color;
                timeT = 0.0f;
            }
        }

        wave2Color.a = Mathf.Clamp(MicLoudness * 1.0f, 0.3f, 1.0f);
        wave1Color.a = Mathf.Clamp(MicLoudness * 1.5f, 0.3f, 1.0f);
        wave0Color.a = Mathf.Clamp(MicLoudness * 2.0f, 0.3f, 1.0f);
        if (!isPause)
        {
            if (wave0 != null)
            {
                wave0.color = wave0Color;
                wave1.color = wave1Color;
                wave2.color = wave2Color;
            }
        }
    }

    /// <summary>
    /// True freezes the waves at 0.3, because Update then stops writing their colors; false
    /// resumes.
    /// </summary>
    public void SetWaveDisable(bool value)
    {
        isPause = value;
        wave2Color.a = 0.3f;
        wave1Color.a = 0.3f;
        wave0Color.a = 0.3f;
        if (wave0 != null)
        {
            wave0.color = wave0Color;
        }
        if (wave1 != null)
        {
            wave1.color = wave1Color;
        }
        if (wave2 != null)
        {
            wave2.color = wave2Color;
        }
    }

    void OnGUI()
    {
        // showTest and showInGUI are private and start off and empty, so this label only appears
        // if they are changed.
        if (showTest && showInGUI != string.Empty)
        {
            GUI.color = Color.red;
            GUI.Label(new Rect(10, 50, 200, 50), showInGUI + "  \n" + MicLoudness.ToString());
        }
    }


}
