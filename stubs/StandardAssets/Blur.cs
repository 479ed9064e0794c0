// Stand-in for Unity Standard Assets' UnityStandardAssets.ImageEffects.Blur (a camera image effect):
// no renderer here, so it only keeps its settings.
using UnityEngine;

namespace UnityStandardAssets.ImageEffects
{
	public class Blur : MonoBehaviour
	{
		public int iterations = 3;
	}
}
