/*
 * Tooltip text that KSPediaDatabase.Screen collects from a screen's children, keyed by hierarchy
 * path.
 */
using UnityEngine;

namespace KSPAssets.KSPedia
{
	public class DatabaseTooltip : MonoBehaviour
	{
		public string text = "";
	}
}
