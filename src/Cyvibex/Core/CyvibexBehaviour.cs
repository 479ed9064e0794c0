/*
 * Unity component whose Start and Update callbacks are both empty.
 */
using UnityEngine;

namespace Cyvibex.Core
{
	public class CyvibexBehaviour : MonoBehaviour
	{
	    private void Start ()
	    {
		
	    }
	
	    private void Update ()
	    {
		
	    }
	}
}
