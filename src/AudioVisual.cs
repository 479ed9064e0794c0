/*
 * Rescales the object each frame by the summed absolute value of detail listener output samples on
 * channel 0, times amplitude, added to the scale captured in Start.
 */
using UnityEngine;

public class AudioVisual : MonoBehaviour
{

    public int detail = 512;
    public float amplitude = 0.05f;

    private Vector3 startScale;

    void Start()
    {
        startScale = transform.localScale;
    }

    // Update is called once per frame
    void Update()
    {
        float[] data = new float[detail];
        AudioListener.GetOutputData(data, 0);
        float v = 0f;
        for (int i = 0; i < data.Length; i++)
        {
            v += System.Math.Abs(data[i]);
        }

        transform.localScale = new Vector3(v * amplitude + startScale.y,
            v * amplitude + startScale.y,
            v * amplitude + startScale.z);
    }
}
