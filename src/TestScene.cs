/*
 * Plays streamed Ogg Vorbis audio and checks its length. Start grabs the AudioSource and runs
 * GetAudioClip. That coroutine downloads a clip, starts playback once part of it has arrived and
 * waits for the rest. It then compares the duration CalculateDuration parses from the raw bytes
 * with the clip's own length. The remaining private members are standalone experiments with sprite
 * atlases, a tiled LineRenderer, a text color and deep link text. Warning 0618 is disabled here,
 * which silences the obsolete-member warning on isNetworkError.
 */
using System;
using System.Collections;
using Cyvibex.Utils;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.U2D;
using System.Linq;
using System.IO;

#pragma warning disable 0618

public class TestScene : MonoBehaviour
{
    [SerializeField] private TextMesh textM;
    
    private LineRenderer lr;        
    public AudioSource audioSource;
    private ISunText textUi;

    private void Start()
    {
        audioSource = GetComponent<AudioSource>();
        StartCoroutine(GetAudioClip());
    }

    private IEnumerator GetAudioClip()
    {
        string url = "https://lessons-api.example/lessons/audios/795/ans-snd-7162.ogg";


        url = "https://lessons-api.example/lessons/audios/99/ans-snd-443.ogg";
        // The using block disposes the request only after the duration check, so the downloaded
        // bytes stay readable until then.
        using (var www = UnityWebRequestMultimedia.GetAudioClip(url, AudioType.OGGVORBIS))
        {
            var dHA = new DownloadHandlerAudioClip(url, AudioType.OGGVORBIS);
            // Streaming lets dHA.audioClip be assigned and played before the download completes.
            // This handler replaces the one GetAudioClip created.
            dHA.streamAudio = true;
            www.downloadHandler = dHA;
            // Not awaited: the coroutine polls progress itself, so playback can start once about a
            // fifth of the data has arrived.
            www.SendWebRequest();


            // On a failed request progress may stay below 0.2, so the loop also ends once the request is done.
            while (www.downloadProgress < 0.2f && !www.isDone)
            {
                Debug.Log(www.downloadProgress);
                yield return new WaitForSeconds(0.05f);
            }

            if (www.isNetworkError)
            {
                Debug.Log("error");
            }
            else
            {
                audioSource.clip = dHA.audioClip;
                audioSource.Play();
            }

            // Waits for the full file, because CalculateDuration needs the last Ogg page.
            while (www.downloadProgress < 1f && !www.isDone)
            {
                yield return new WaitForSeconds(0.05f);
            }
           
            yield return new WaitForSeconds(1);

            float durat = CalculateDuration(www.downloadHandler.data);
            float uni_duration = audioSource.clip.length;
            Dbg.Log("dur from clip = " + uni_duration.RoundUp(2) + "  dur = " + durat.RoundUp(2), Color.cyan);
        }
    }

    static float CalculateDuration(byte[] bytes)
    {
        int fileln = bytes.Length;

        int sampleRateIndex = -1;
        int audioDurationIndex = -1;

        // Scans backwards from the last index that still leaves room for the bytes read after i.
        // The first 'OggS' found is therefore the final page, and the loop stops once
        // audioDurationIndex is set.
        for (int i = fileln - 1 - 8 - 2 - 4; i >= 0 && audioDurationIndex < 0; i--) //2 is the size of int16, 4 is the size of int32
        {
            // last 'OggS' page header
            if (bytes[i] == 'O' && bytes[i + 1] == 'g' && bytes[i + 2] == 'g' && bytes[i + 3] == 'S')
            {
                // Bytes 6 to 13 of an Ogg page header hold its 64-bit granule position. For Vorbis
                // this is the sample count at the end of that page.
                byte[] sampleRateByte = new byte[] { bytes[i + 6], bytes[i + 7], bytes[i + 8], bytes[i + 9], bytes[i + 10], bytes[i + 11], bytes[i + 12], bytes[i + 13] };
                MemoryStream stream = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // BinaryWriter.Write(byte[]) writes the bytes unchanged. Disposing the writer
                    // closes the MemoryStream, but ToArray still returns its contents after
                    // closing.
                    writer.Write(sampleRateByte);
                }
                // Only the first four of the eight granule bytes are kept; reading them directly
                // on a little-endian machine keeps the file's byte order.
                audioDurationIndex = BitConverter.ToInt32(stream.ToArray().Take(4).ToArray(), 0);
                stream.Close();
            }
        }

        // A forward scan, so the first 'vorbis' found is the identification header. After its 'v'
        // come four version bytes and one channel byte, which puts the 32-bit little-endian sample
        // rate at offsets 11 to 14.
        for (int i = 0; i < fileln - 8 - 2 - 4 && sampleRateIndex < 0; i++) //2 is the size of int16, 4 is the size of int32
        {
            // index of Sample Rate 'vorbis'
            if (bytes[i] == 'v' && bytes[i + 1] == 'o' && bytes[i + 2] == 'r' && bytes[i + 3] == 'b' && bytes[i + 4] == 'i' && bytes[i + 5] == 's')
            {
                byte[] sampleRateByte = new byte[] { bytes[i + 11], bytes[i + 12], bytes[i + 13], bytes[i + 14] };
                MemoryStream stream = new MemoryStream();
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(sampleRateByte);
                }
                sampleRateIndex = BitConverter.ToInt32(stream.ToArray().Take(4).ToArray(), 0);
                stream.Close();
            }
        }

        // Yields 0 when either value is missing; e.g. 441000 samples at 44100 Hz gives 10000 / 1000
        // = 10.
        float durationSec = (sampleRateIndex > 0 && audioDurationIndex > 0 ? audioDurationIndex * 1000f / sampleRateIndex : 0)/1000f;
        Dbg.Log("durationSec = " + durationSec.RoundUp(2) + "  bytes.length = " + fileln, Color.cyan);
        return durationSec;
    }

    private void TestSpriteAtlas2()
    {
        var gameObj = new GameObject("Controller");        
        SpriteAtlas atlas = Resources.Load<SpriteAtlas>("Atlases/ButtonIconsAtlas");
        Sprite[] spriteArray = new Sprite[atlas.spriteCount];
        atlas.GetSprites(spriteArray);
        string[] namesOfSprites = new string[atlas.spriteCount];
        for (int i = 0; i < spriteArray.Length; i++ )
        {
            // GetSprites returns clones whose names end in "(Clone)". The suffix is stripped to
            // recover the atlas names, and the clones are then destroyed since only their names
            // are used.
            namesOfSprites[i] = spriteArray[i].name.Replace("(Clone)", "");
        }
        for (int i = 0; i < spriteArray.Length; i++)
        {
            Destroy(spriteArray[i]);
        }
        for (int i = 0; i < spriteArray.Length; i++)
        {
            Vector2 size5 = Vector2.one * 70;                     
            var icon = SunSprite.CreateSpriteFromAtlas("icon", gameObj.transform, size5, "ButtonIconsAtlas", namesOfSprites[i]);                      
            icon.transform.localPosition = new Vector3(0, 0, -1);
        }        
    }

    private void TestSpriteAtlas()
    {
        var atlas = Resources.Load<SpriteAtlas>("Atlases/ButtonIconsAtlas");
        var spriteArray = new Sprite[atlas.spriteCount];
        atlas.GetSprites(spriteArray);
        for (var i = 0; i < spriteArray.Length; i++)
        {          
            var icon = new GameObject("Icon");
            var iconRenderer = icon.AddComponent<SpriteRenderer>();
            // Size only takes effect in Sliced or Tiled draw mode. The icons have no parent, so
            // all of them sit at the origin at z -1.
            iconRenderer.drawMode = SpriteDrawMode.Sliced;
            iconRenderer.sprite = spriteArray[i];
            iconRenderer.size = new Vector2(70f, 70f);
            icon.transform.localPosition = new Vector3(0, 0, -1);
        }
    }

    private void TestLinePath()
    {
        lr = gameObject.AddComponent<LineRenderer>();
        Material mat = new Material(Shader.Find("Unlit/Transparent"));
        Texture2D iconTex = Resources.Load<Texture2D>("Textures/Stars/star_yellow_border");
        // Repeat wrap, together with LineTextureMode.Tile and a texture scale of 3, repeats the
        // star image along the line instead of stretching one copy across it.
        iconTex.wrapMode = TextureWrapMode.Repeat;
        mat.mainTexture = iconTex;
        float currentScale = 3f;
        lr.material = mat;
        var points = new Vector3[3];
        points[0] = new Vector3(-2, -1, 0);
        points[1] = new Vector3(0, -0.5f, 0);
        points[2] = new Vector3(2, -1, 0);
        lr.positionCount = points.Length;
        lr.SetPositions(points);
        lr.textureMode = LineTextureMode.Tile;
        lr.material.SetTextureScale("_MainTex", new Vector2(currentScale, 1));
    }
   
    private IEnumerator SetColor()
    {
        yield return null;
        textUi.color = Color.cyan;      
    }

    private void onDeepLinkActivated(string deeplinkUrl)
    {
        textM.text = deeplinkUrl;

        // "?"[0] is the char '?', and index 1 is the text between the first and second '?'. So
        // "a?b=1" becomes "b=1", which replaces the full link shown just before.
        string str = deeplinkUrl.Split("?"[0])[1];
        Debug.Log("OverrAct ===> OnDeepLinkActivated str: " + str);

        textM.text = str;

    }
}
