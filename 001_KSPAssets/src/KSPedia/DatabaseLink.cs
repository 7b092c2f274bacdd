/*
 * Stores a link URL string as a component on a GameObject.
 */
using UnityEngine;
using UnityEngine.UI;

namespace KSPAssets.KSPedia
{
	public class DatabaseLink : MonoBehaviour
	{
		public string linkUrl = "";
	}
}
