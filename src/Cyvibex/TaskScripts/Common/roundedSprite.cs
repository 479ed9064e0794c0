/*
 * Gives each instance its own copy of customMaterial, so texture changes stay on that object.
 * Selection is shown by toggling the renderer on conturSel. setTexture relies on Awake having
 * created the copy first.
 */
using UnityEngine;

namespace Cyvibex.TaskScripts.Common
{
    public class roundedSprite : MonoBehaviour
    {
        public Material customMaterial;

        public GameObject contur;

        public GameObject conturSel;

        public string short_text;

        public string answer_text;

        private Material cusMaterial;

        public bool isSelect;

        private void Awake()
        {
            cusMaterial = Object.Instantiate(customMaterial);
            base.gameObject.GetComponent<MeshRenderer>().material = cusMaterial;
        }

        public void setTexture(Vector2 Size, Texture2D texIn)
        {
            cusMaterial.mainTexture = texIn;
            base.gameObject.GetComponent<MeshRenderer>().material = cusMaterial;
        }

        public void SelectButton(bool enabled)
        {
            // Only conturSel's renderer is toggled, and contur is left as it is.
            conturSel.GetComponent<MeshRenderer>().enabled = enabled;
            isSelect = enabled;
        }

        public Vector2 GetSize()
        {
            // Returns zero whatever the mesh size is.
            return Vector2.zero;
        }
    }
}
