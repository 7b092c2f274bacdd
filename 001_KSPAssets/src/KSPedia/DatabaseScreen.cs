/*
 * Screen metadata that KSPediaDatabase.Screen copies, while also gathering text and tooltips from
 * this object's children.
 */
using UnityEngine;

namespace KSPAssets.KSPedia
{
	public class DatabaseScreen : MonoBehaviour
	{
		public string screenName { get; set; }
		public string title { get; set; }
		public string bundleName { get; set; }
		public string assetPath { get; set; }
    }
}
