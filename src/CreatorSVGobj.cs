/*
 * Builds a child object that, once it starts, reads an SVG text resource, tessellates it into
 * geometry and shows the result as a sprite. CreateObj attaches this component and its
 * SpriteRenderer and parents the object. Start then runs the import, and OnDisable destroys the
 * sprite that the import produced.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using Unity.VectorGraphics;

public class CreatorSVGobj : MonoBehaviour
{
    private SpriteRenderer sprRend;

    public static CreatorSVGobj CreateObj(Transform parentTrf)
    {
        var csvgo = new GameObject("SVGobj").AddComponent<CreatorSVGobj>();
        csvgo.sprRend = csvgo.gameObject.AddComponent<SpriteRenderer>();
        csvgo.transform.SetParent(parentTrf);
        csvgo.transform.localPosition = new Vector3(0, 0, -100);
        return csvgo;
    }

    void Start()
    {
        TestSvgImport();
    }

    private void TestSvgImport()
    {
        VectorUtils.TessellationOptions tessOptions = new VectorUtils.TessellationOptions
        {
            StepDistance = 100.0f,
            MaxCordDeviation = 0.5f,
            MaxTanAngleDeviation = 0.1f,
            SamplingStepSize = 0.01f
        };


        // Imports with dpi 0, one pixel per unit, zero window size and clipViewport off, then
        // tessellates the whole scene with the options above.
        var sd = SVGParser.ImportSVG(new StringReader(Resources.Load<TextAsset>("test.svg").text), 0f, 1f, 0, 0, false);
        List<VectorUtils.Geometry> geoms = VectorUtils.TessellateScene(sd.Scene, tessOptions);
        Debug.LogWarning("SVG geoms.Count = " + geoms.Count);
        // Assumes the scene tessellates into at least one geometry that has at least one vertex.
        Debug.LogWarning("SVG geoms[0].Vertices[0] = " + geoms[0].Vertices[0]);

        //create a new sprite out of the shapes
        Sprite sprite = VectorUtils.BuildSprite(geoms, 10.0f, VectorUtils.Alignment.Center, new Vector2(), 128, true);

        //apply the sprite to a given sprite renderer
        sprRend.sprite = sprite;
        sprRend.transform.localScale = Vector3.one * 2;
    }

    private void OnDisable()
    {
        // The sprite was built at runtime by BuildSprite, so it is destroyed here along with the
        // component's use of it.
        Destroy(sprRend.sprite);
    }
}
