using System.Collections.Generic;
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace KSPAssets.KSPedia
{
	/// <summary>
	/// XML model of the help encyclopedia. Screens are stored once in a flat list; categories refer
	/// to them by name only, so a renamed screen drops out of every category that listed it.
	/// </summary>
	[Serializable]
	[XmlRoot("KSPedia")]
	public class KSPediaDatabase
	{
		/// <summary>
		/// One page: its source asset plus every text and tooltip found under it, keyed by
		/// hierarchy path.
		/// </summary>
		[Serializable]
		public class Screen
		{

			[XmlAttribute("Name")]
			public string name = "";

			[XmlElement("BundleName")]
			public string bundleName = "";
			
			[XmlElement("AssetPath")]
			public string assetPath = "";
			
			[XmlElement("Title")]
			public string title = "";

			[XmlElement("Background")]
			public string background = "";

			[XmlArray("Text")]
			[XmlArrayItem("Text")]
			public List<ScreenText> text = new List<ScreenText>();

			[XmlArray("Tooltips")]
			[XmlArrayItem("Tooltip")]
			public List<ScreenText> tooltips = new List<ScreenText>();

			public Screen() { }
				
			/// <summary>
			/// Snapshots the scene component; later edits to the component are not reflected here.
			/// </summary>
			public Screen(DatabaseScreen screen)
			{
				bundleName = screen.bundleName;
				assetPath = screen.assetPath;
				name = screen.screenName;
				title = screen.title;
				CompileText(screen);
				CompileTooltips(screen);
			}
			
			/// <summary>
			/// Includes inactive children, so hidden texts are still recorded and can be overridden
			/// by a merge.
			/// </summary>
			void CompileText(DatabaseScreen screen)
			{
				text.Clear();
				Text[] txts = screen.GetComponentsInChildren<Text>(true);
				for (int i = 0; i < txts.Length; i++)
				{
					text.Add(new ScreenText(GetComponentURL(screen.transform,txts[i].transform), txts[i].text));
				}
			}
			
			void CompileTooltips(DatabaseScreen screen)
			{
				tooltips.Clear();
				DatabaseTooltip[] tips = screen.GetComponentsInChildren<DatabaseTooltip>(true);
				for (int i = 0; i < tips.Length; i++)
				{
					tooltips.Add(new ScreenText(GetComponentURL(screen.transform, tips[i].transform), tips[i].text));
				}
			}

			/// <summary>
			/// Builds a slash-separated path of object names from below root down to t, e.g.
			/// root/Panel/Label gives "Panel/Label". Returns empty for root itself. Assumes t sits
			/// under root; otherwise recursion reaches a null parent and throws.
			/// </summary>
			public static string GetComponentURL(Transform root, Transform t)
			{
				if (t == root)
					return "";

				string url = GetComponentURL(root, t.parent);
				if (string.IsNullOrEmpty(url))
					return t.gameObject.name;
				else
					return url + "/" + t.gameObject.name;
			}

			/// <summary>
			/// Returns the first match only; sibling objects with the same name produce duplicate
			/// paths and only the first is reachable.
			/// </summary>
			public ScreenText GetText(string name)
			{
				for (int i = 0; i < text.Count; i++)
				{
					if (text[i].name == name)
						return text[i];
				}

				return null;
			}

			public ScreenText GetTooltip(string name)
			{
				for (int i = 0; i < tooltips.Count; i++)
				{
					if (tooltips[i].name == name)
						return tooltips[i];
				}

				return null;
			}
		}

		[Serializable]
		public class ScreenText
		{
			[XmlAttribute("Name")]
			public string name = "";

			[XmlElement("Text")]
			public string text = "";

			public ScreenText()
			{ }

			public ScreenText(string name, string text)
			{
				this.name = name;
				this.text = text;
			}
		}

		/// <summary>
		/// Used both for root categories and subcategories; only one level of nesting is walked by
		/// the rest of the class.
		/// </summary>
		public class Category
		{
			[XmlAttribute("Name")]
			public string name = "";

			[XmlElement("Title")]
			public string title = "";

			[XmlElement("TitleScreen")]
			public string titleScreen = "";

			[XmlArray("Screens")]
			[XmlArrayItem("Screen")]
			public List<string> screens = new List<string>();

			[XmlArray("Subcategories")]
			[XmlArrayItem("Subcategory")]
			public List<Category> subcategories = new List<Category>();

			public Category() { }
			/// <summary>
			/// Title defaults to the name so a new category always has something to display.
			/// </summary>
			public Category(string name, string subcategory = null)
			{
				this.name = name;
				this.title = this.name;
				if (!string.IsNullOrEmpty(subcategory))
					subcategories.Add(new Category(subcategory));
			}
		}


		[XmlAttribute("Name")]
		public string name = "";
		[XmlAttribute("CreatedTime")]
		public long createdTime = -1;

		[XmlArray("Categories")]
		[XmlArrayItem("Category")]
		public List<Category> categories = new List<Category>();

		[XmlArray("Screens")]
		[XmlArrayItem("Screen")]
		public List<Screen> screens = new List<Screen>();

		/// <summary>
		/// Stamps creation time, but XML deserialization overwrites it with the stored CreatedTime
		/// attribute when present.
		/// </summary>
		public KSPediaDatabase()
		{
			createdTime = System.DateTime.Now.ToBinary();
		}

		public KSPediaDatabase(string name)
		{
			this.name = name;
			createdTime = System.DateTime.Now.ToBinary();
		}

		public void Save(string path)
		{
			using (StreamWriter writer = new StreamWriter(path))
			{
				XmlSerializer xml = new XmlSerializer(GetType());
				xml.Serialize(writer, this);
				writer.Flush();
			}
		}

		public static KSPediaDatabase LoadFromFile(string path)
		{
			using (FileStream stream = File.OpenRead(path))
			{
				XmlSerializer xml = new XmlSerializer(typeof(KSPediaDatabase));
				// DTDs are ignored and no external resolver is used, so loaded files cannot pull
				// in outside entities.
				using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
					return xml.Deserialize(reader) as KSPediaDatabase;
			}
		}

		public static KSPediaDatabase CreateFromText(string text)
		{
			using (MemoryStream stream = GenerateStreamFromString(text))
			{
				XmlSerializer xml = new XmlSerializer(typeof(KSPediaDatabase));
				using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
					return xml.Deserialize(reader) as KSPediaDatabase;
			}
		}

		/// <summary>
		/// Rewinds to the start so the reader sees the whole string. The writer is not disposed, as
		/// disposing it would close the stream.
		/// </summary>
		static MemoryStream GenerateStreamFromString(string s)
		{
			MemoryStream stream = new MemoryStream();
			StreamWriter writer = new StreamWriter(stream);
			writer.Write(s);
			writer.Flush();
			stream.Position = 0;
			return stream;
		}

		public void ClearScreens()
		{
			screens.Clear();
		}

		/// <summary>
		/// Returns false and logs if a screen of the same name exists; the existing entry is left
		/// unchanged.
		/// </summary>
		public bool AddScreen(DatabaseScreen dbScreen)
		{
			Screen exists = GetScreen(dbScreen);
			if (exists != null)
			{
				Debug.LogError("Database: Cannot AddScreen - Screen with name '" + dbScreen.screenName + "' already exists!");
				return false;
			}

			screens.Add(new Screen(dbScreen));
			return true;
		}

		public Screen GetScreen(DatabaseScreen dbScreen)
		{
			return GetScreen(dbScreen.screenName);
		}

		/// <summary>
		/// Null or empty names never match, so categories with an empty title screen resolve to
		/// null.
		/// </summary>
		public Screen GetScreen(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;

			for (int i = 0; i < screens.Count; i++)
			{
				if (screens[i].name == name)
					return screens[i];
			}

			return null;
		}

		public int GetScreenIndex(string name)
		{
			Screen screen = GetScreen(name);
			if (screen == null)
				return -1;

			return screens.IndexOf(screen);
		}

		/// <summary>
		/// Names in the category with no matching screen are skipped silently.
		/// </summary>
		public Screen[] GetScreens(string category, string subcategory = null)
		{
			Category cat = GetCategory(category, subcategory);
			if (cat == null)
				return new Screen[0];

			List<Screen> list = new List<Screen>();
			for (int i = 0; i < cat.screens.Count; i++)
			{
				Screen s = GetScreen(cat.screens[i]);
				if (s != null)
					list.Add(s);
			}

			return list.ToArray();
		}

		/// <summary>
		/// A category that is neither root nor listed as a subcategory makes GetRootCategory return
		/// null and this throws.
		/// </summary>
		public Screen[] GetScreens(Category cat, bool includeAllSubcategoryScreens = false)
		{
			if (IsRootCategory(cat))
			{
				if (includeAllSubcategoryScreens)
				{
					List<Screen> list = new List<Screen>();
					list.AddRange(GetScreens(cat.name));
					for (int i = 0; i < cat.subcategories.Count; i++)
					{
						list.AddRange(GetScreens(cat.name, cat.subcategories[i].name));
					}
					return list.ToArray();
				}
				else
				{
					return GetScreens(cat.name);
				}
			}

			return GetScreens(GetRootCategory(cat).name, cat.name);
		}

		/// <summary>
		/// Get an array of all unassigned and/or assigned screens.
		/// A screen is considered assigned if it belongs to a category.
		/// Note that each screen can belong to more than one category and the same screen may appear multiple times in this list.
		/// Moreover, title screens of each category are considered assigned too, even though they don't have to belong to any category.
		/// </summary>
		/// <param name="assigned">True for assigned screens</param>
		/// <param name="unassigned">True for unassigned screens</param>
		/// <returns>Array of the found screens</returns>
		public Screen[] GetScreens(bool assigned, bool unassigned)
		{
			// Just return all screens if both assigned and unassigned are requested
			if (assigned && unassigned)
				return screens.ToArray();

			// Also needed when only unassigned screens are asked for, since they are found by
			// exclusion.
			List<Screen> assignedScreens = new List<Screen>();

			// Search for assigned screens
			if (assigned || unassigned)
			{
				Screen s;
				for (int i = 0; i < categories.Count; i++)
				{
					Category cat = categories[i];
					s = GetScreen(cat.titleScreen);
					if (s != null)
						assignedScreens.Add(s);

					for (int r = 0; r < cat.screens.Count; r++)
					{
						s = GetScreen(cat.screens[r]);
						if (s != null)
							assignedScreens.Add(s);
					}

					for (int j = 0; j < cat.subcategories.Count; j++)
					{
						Category subcat = cat.subcategories[j];
						s = GetScreen(subcat.titleScreen);
						if (s != null)
							assignedScreens.Add(s);

						for (int r = 0; r < subcat.screens.Count; r++)
						{
							s = GetScreen(subcat.screens[r]);
							if (s != null)
								assignedScreens.Add(s);
						}
					}
				}
			}

			// Just return assigned screens if unassigned screens were not requested
			if (!unassigned)
				return assignedScreens.ToArray();

			// Else search for unassigned screens
			List<Screen> unassignedScreens = new List<Screen>();
			{
				Screen s;
				for (int i = 0; i < screens.Count; i++)
				{
					s = screens[i];
					if (!assignedScreens.Contains(s))
						unassignedScreens.Add(s);
				}
			}

			return unassignedScreens.ToArray();
		}

		public bool IsTitleScreen(Screen screen)
		{
			for (int i = 0; i < categories.Count; i++)
			{
				if (categories[i].titleScreen == screen.name)
					return true;

				for (int j = 0; j < categories[i].subcategories.Count; j++)
				{
					if (categories[i].subcategories[j].titleScreen == screen.name)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Parent page: a subcategory's title goes to its root's title (or first screen); any other
		/// page goes to its own category's title, else the root's. Throws if the screen is in no
		/// category.
		/// </summary>
		public Screen GetScreenUp(Screen screen)
		{
			string screenName = screen.name;
			Category cat = GetCategory(screen);

			// If a title screen - search for title in category or root categories
			if (cat.titleScreen == screenName)
			{
				// Check root cat
				if (!IsRootCategory(cat))
				{
					Category rootcat = GetRootCategory(cat);
					if (!string.IsNullOrEmpty(rootcat.titleScreen))
					{
						return GetScreen(rootcat.titleScreen);
					}
					else
					{
						if (rootcat.screens.Count > 0)
						{
							return GetScreen(rootcat.screens[0]);
						}
					}
				}
			}
			else
			{
				// Check category (title or first)
				if (!string.IsNullOrEmpty(cat.titleScreen))
				{
					return GetScreen(cat.titleScreen);
				}
				else
				{
					// Check root cat
					if (!IsRootCategory(cat))
					{
						Category rootcat = GetRootCategory(cat);
						if (!string.IsNullOrEmpty(rootcat.titleScreen))
						{
							return GetScreen(rootcat.titleScreen);
						}
						else
						{
							if (rootcat.screens.Count > 0)
							{
								return GetScreen(rootcat.screens[0]);
							}
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// A title screen's URL is its category path, e.g. "Cat/Sub"; other screens append their
		/// name, e.g. "Cat/Sub/Page".
		/// </summary>
		public string GetScreenUrl(Screen screen)
		{
			Category cat = GetCategory(screen);
			if (cat.titleScreen == screen.name)
				return GetCategoryURL(cat);
			else
				return GetCategoryURL(cat) + "/" + screen.name;
		}

		/// <summary>
		/// Returns the newly created category, or null when nothing was created (category or
		/// subcategory already present).
		/// </summary>
		public Category AddCategory(string name, string subcategory = null)
		{
			Category cat = GetCategory(name);
			if (cat == null)
			{
				cat = new Category(name, subcategory);
				categories.Add(cat);
				return cat;
			}
			else
			{
				// If category exists and no subcategory has to be created
				if (string.IsNullOrEmpty(subcategory))
					return null;

				for (int i = 0; i < cat.subcategories.Count; i++)
				{
					if (cat.subcategories[i].name == subcategory)
						return null;
				}

				Category newCat = new Category(subcategory);
				cat.subcategories.Add(newCat);
				return newCat;
			}
		}

		/// <summary>
		/// With a subcategory given, returns null if it is missing rather than falling back to the
		/// root.
		/// </summary>
		public Category GetCategory(string name, string subcategory = null)
		{
			// Get root category
			Category root = null;
			for (int r = 0; r < categories.Count; r++)
			{
				if (categories[r].name == name)
				{
					root = categories[r];
					break;
				}
			}

			// If root category was found
			if (root != null)
			{
				// If no subcategory required, return the root category
				if (string.IsNullOrEmpty(subcategory))
					return root;

				// If subcategory required, return the category
				for (int c = 0; c < root.subcategories.Count; c++)
				{
					if (root.subcategories[c].name == subcategory)
						return root.subcategories[c];
				}
			}

			return null;
		}

		/// <summary>
		/// First match wins, in category order; a screen listed in several categories resolves to
		/// the earliest one.
		/// </summary>
		public Category GetCategory(Screen screen)
		{
			// By title screen
			for (int i = 0; i < categories.Count; i++)
			{
				if (categories[i].titleScreen == screen.name)
					return categories[i];

				// Search in root cat screens
				for (int j = 0; j < categories[i].screens.Count; j++)
				{
					if (categories[i].screens[j] == screen.name)
					{
						return categories[i];
					}
				}

				// Search in subcategories
				for (int k = 0; k < categories[i].subcategories.Count; k++)
				{
					// By title screen
					if (categories[i].subcategories[k].titleScreen == screen.name)
						return categories[i].subcategories[k];

					// By screen name
					for (int j = 0; j < categories[i].subcategories[k].screens.Count; j++)
					{
						if (categories[i].subcategories[k].screens[j] == screen.name)
						{
							return categories[i].subcategories[k];
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Use rootIndex:
		/// -1 if you want to get no category
		/// 0 or higher for getting a root category
		/// </summary>
		/// <param name="rootIndex"></param>
		/// <param name="subIndex"></param>
		/// <returns></returns>
		public Category GetCategory(int rootIndex, int subIndex = -1)
		{
			// If no category required
			if (rootIndex == -1)
				return null;

			int r = 0;
			while (r < categories.Count)
			{
				if (r == rootIndex)
				{
					// Return the root category
					if (subIndex == -1)
						return categories[r];

					// Continue searching in subcategories
					int s = 0;
					while (s < categories[r].subcategories.Count)
					{
						if (s == subIndex)
							return categories[r].subcategories[s];

						s++;
					}
				}
				r++;
			}

			return null;
		}

		/// <summary>
		/// Moves a screen between categories. Only the first category found loses it, so a screen
		/// listed twice stays in the others.
		/// </summary>
		public void SetCategory(Screen screen, int rootIndex, int subIndex)
		{
			Category currentCat = GetCategory(screen);
			if (currentCat!= null)
				currentCat.screens.Remove(screen.name);

			Category selectedCat = GetCategory(rootIndex, subIndex);
			if (selectedCat != null)
				selectedCat.screens.Add(screen.name);
		}

		/// <summary>
		/// Null maps to the literal "Undefined" rather than an empty path.
		/// </summary>
		public string GetCategoryURL(Category cat)
		{
			if (cat == null)
			{
				return "Undefined";
			}
			else if (IsRootCategory(cat))
			{
				return cat.name;
			}
			else
			{
				return GetRootCategory(cat).name + "/" + cat.name;
			}
		}

		public string GetCategoryURL(Screen screen)
		{
			return GetCategoryURL(GetCategory(screen));
		}

		public int GetRootCategoryIndex(Screen screen)
		{
			Category cat = GetCategory(screen);
			if (cat == null)
				return -1;
			else if (IsRootCategory(cat))
			{
				return categories.IndexOf(cat);
			}
			else
			{
				return categories.IndexOf(GetRootCategory(cat));
			}
		}

		public int GetSubcategoryIndex(Screen screen)
		{
			Category cat = GetCategory(screen);
			if (cat == null)
				return -1;
			else if (IsRootCategory(cat))
			{
				return -1;
			}
			else
			{
				return GetRootCategory(cat).subcategories.IndexOf(cat);
			}
		}

		public string[] GetRootCategoryNames()
		{
			List<string> list = new List<string>();
			for (int i = 0; i < categories.Count; i++)
			{
				list.Add(categories[i].name);
			}

			return list.ToArray();
		}

		public string[] GetSubcategoryNames(Category rootCat)
		{
			if (!IsRootCategory(rootCat))
				return null;

			List<string> list = new List<string>();
			for (int i = 0; i < rootCat.subcategories.Count; i++)
			{
				list.Add(rootCat.subcategories[i].name);
			}

			return list.ToArray();
		}

		/// <summary>
		/// Compares by reference, so an equal-looking copy of a category is not recognised.
		/// </summary>
		public bool IsRootCategory(Category category)
		{
			for (int i = 0; i < categories.Count; i++)
			{
				if (categories[i] == category)
				{
					return true;
				}
			}

			return false;
		}

		public bool IsSubcategory(Category category)
		{
			for (int i = 0; i < categories.Count; i++)
			{
				for (int j = 0; j < categories[i].subcategories.Count; j++)
				{
					if (categories[i].subcategories[j] == category)
					{
						return true;
					}
				}
			}

			return false;
		}

		public Category GetRootCategory(Category category)
		{
			for (int i = 0; i < categories.Count; i++)
			{
				for (int j = 0; j < categories[i].subcategories.Count; j++)
				{
					if (categories[i].subcategories[j] == category)
					{
						return categories[i];
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Screens first, then categories. A merged screen with an asset path replaces the existing
		/// one wholesale and moves to the list end; without one, only its non-empty title, texts
		/// and tooltips are copied over. Merged objects are added by reference, not copied.
		/// </summary>
		public void Merge(KSPediaDatabase merge, bool verbose = false)
		{
			foreach (Screen mergeScreen in merge.screens)
			{
				Screen screen = GetScreen(mergeScreen.name);
				if (screen != null)
				{
					// Refference to bundle = replace
					if (!string.IsNullOrEmpty(mergeScreen.assetPath))
					{
						if (verbose)
						{
							Debug.LogWarning("Database: Replacing screen '" + screen.name + "'");
						}

						screens.Remove(screen);
						screens.Add(mergeScreen);
					}
					else // No reference = merge text
					{
						if (verbose)
						{
							Debug.LogWarning("Database: Merging screen '" + screen.name + "'");
						}

						MergeScreen(screen, mergeScreen, verbose);
					}
				}
				else
				{
					// Screen doesn't exist - add the screen to merged bundle
					if (verbose)
					{
						Debug.LogWarning("Database: Adding screen '" + mergeScreen.name + "'");
					}

					screens.Add(mergeScreen);
				}
			}

			foreach (Category mergeCat in merge.categories)
			{
				Category cat = GetCategory(mergeCat.name);
				if (cat != null)
				{
					// Merge categories
					if (verbose)
					{
						Debug.LogWarning("Database: Merging category '" + cat.name + "'");
					}
					MergeCategory(cat, mergeCat, verbose);
				}
				else
				{
					// Add new category
					if (verbose)
					{
						Debug.LogWarning("Database: Adding category '" + mergeCat.name + "'");
					}
					categories.Add(mergeCat);
				}
			}
		}

		/// <summary>
		/// Merges static properties from the merge screen: Title, TextElement texts and Tooltip texts.
		/// Replaces the original values with the non-empty values from the merge screen.
		/// </summary>
		/// <param name="s">Screen to which apply the merge screen values</param>
		/// <param name="mergeScreen">The merge screen with values to copy</param>
		/// <param name="verbose">Display debug info</param>
		void MergeScreen(Screen s, Screen mergeScreen, bool verbose = false)
		{
			if (!string.IsNullOrEmpty(mergeScreen.title))
			{
				if (verbose)
				{
					Debug.LogWarning("Database: Screen '" + mergeScreen.name + "' overloading title with '" + mergeScreen.title + "'");
				}
				s.title = mergeScreen.title;
			}
			
			foreach (ScreenText mergeText in mergeScreen.text)
			{
				ScreenText text = s.GetText(mergeText.name);
				if (text != null)
				{
					if (!string.IsNullOrEmpty(mergeText.text))
					{
						if (verbose)
						{
							Debug.LogWarning("Database: Screen '" + s.name + "' text '" + mergeText.name + "' overloading with '" + mergeText.text+"'");
						}
						text.text = mergeText.text;
					}
				}
			}
			
			foreach (ScreenText mergeText in mergeScreen.tooltips)
			{
				ScreenText tip = s.GetTooltip(mergeText.name);
				if (tip != null)
				{
					if (!string.IsNullOrEmpty(mergeText.text))
					{
						if (verbose)
						{
							Debug.LogWarning("Database: Screen '" + s.name + "' tooltip '" + mergeText.name + "' overloading with '" + mergeText.text + "'");
						}
						tip.text = mergeText.text;
					}
				}
			}
		}

		/// <summary>
		/// Merges the subcategory list with the merge category.
		/// The subcategories from the merge category that already exist in the original category are merged,
		/// but the subcategories that don't exist are added to the original list.
		/// </summary>
		/// <param name="c">Original category to modify</param>
		/// <param name="mergeCat">Additional category to merge</param>
		/// <param name="verbose">Display debug info</param>
		void MergeCategory(Category c, Category mergeCat, bool verbose = false)
		{
			if (!string.IsNullOrEmpty(mergeCat.title))
			{
				if (verbose)
				{
					Debug.LogWarning("Database: Category '" + mergeCat.name + "' replacing title with '" + mergeCat.title + "'");
				}
				c.title = mergeCat.title;
			}

			foreach (Category mergeSubCat in mergeCat.subcategories)
			{
				Category cat = GetCategory(mergeCat.name, mergeSubCat.name);
				if (cat != null)
				{
					if (!string.IsNullOrEmpty(mergeSubCat.title))
					{
						if (verbose)
						{
							Debug.LogWarning("Database: Subcategory '" + mergeCat.name + "/" + mergeSubCat.name + "' replacing title with '" + mergeSubCat.title + "'");
						}
						cat.title = mergeSubCat.title;
					}
				}
				else
				{
					if (verbose)
					{
						Debug.LogWarning("Database: Category '" + mergeCat.name + "' adding '" + mergeSubCat.name + "' subcategory");
					}
					c.subcategories.Add(mergeSubCat);
				}
			}
		}

		/// <summary>
		/// Depth-first order: root, its subcategories in order, then the next root. Returns null
		/// past the last category.
		/// </summary>
		public Category GetCategoryNext(Category category)
		{
			Category cat = category;
			// If there are any subcategories and we just entered
			// the root category, enter subcategories too
			if (cat.subcategories.Count > 0)
			{
				return cat.subcategories[0];
			}

			// Else look for the next subcategory
			if (!IsRootCategory(cat))
			{
				Category rootCat = GetRootCategory(cat);
				int sub = rootCat.subcategories.IndexOf(cat);
				if (sub < rootCat.subcategories.Count - 1)
				{
					return rootCat.subcategories[sub + 1];
				}
				else // root cat subs search end
				{
					cat = rootCat;
				}
			}

			// Look for the next category
			int index = categories.IndexOf(cat);
			if (index < categories.Count - 1)
			{
				return categories[index + 1];
			}

			//End of categories
			return null;
		}

		/// <summary>
		/// Title first, then first listed screen, then recursively the first subcategory that
		/// yields one. A set but unresolvable title gives null without trying the others.
		/// </summary>
		public Screen GetScreenFirst(Category cat)
		{
			// Title or first screen
			if (!string.IsNullOrEmpty(cat.titleScreen))
			{
				return GetScreen(cat.titleScreen);
			}
			else if (cat.screens.Count > 0)
			{
				return GetScreen(cat.screens[0]);
			}

			// If no screens found, find first screen in subcategories
			if (cat.subcategories.Count > 0)
			{
				Screen screen = null;
				for (int i = 0; i < cat.subcategories.Count; i++)
				{
					screen = GetScreenFirst(cat.subcategories[i]);
					if (screen != null)
						return screen;
				}
			}
			return null;
		}

		/// <summary>
		/// Throws if the screen belongs to no category. A screen missing from the list gives index
		/// -1, which steps to the category's first screen.
		/// </summary>
		public Screen GetScreenNext(Screen screen)
		{
			string screenName = screen.name;
			Category cat = GetCategory(screen);

			// If a title screen - get first screen from category
			if (cat.titleScreen == screenName)
			{
				if (cat.screens.Count > 0)
				{
					return GetScreen(cat.screens[0]);
				}
			}
			else
			{
				// If not the last screen in the list
				// Get next screen from the list
				int index = cat.screens.IndexOf(screenName);
				if (index < cat.screens.Count - 1)
				{
					return GetScreen(cat.screens[index + 1]);
				}
			}

			// Look for next category
			// (looks for the first screen, else goes to the next category - recursive)
			while ((cat = GetCategoryNext(cat)) != null)
			{
				// Title or first screen
				// Search each consecutive categories screens here instead
				Screen s = GetScreenFirst(cat);
				if (s != null)
					return s;
			}

			//End of categories
			return null;
		}

		/// <summary>
		/// Mirror of GetScreenNext: previous in list, then own title, then the root title for a
		/// first subcategory, then the last screen of earlier categories.
		/// </summary>
		public Screen GetScreenPrevious(Screen screen)
		{
			string screenName = screen.name;
			Category cat = GetCategory(screen);

			int index = cat.screens.IndexOf(screenName);
			if (index > 0)
			{
				return GetScreen(cat.screens[index - 1]);
			}
			else if (index == 0)
			{
				// Return category title if exists
				if (!string.IsNullOrEmpty(cat.titleScreen))
					return GetScreen(cat.titleScreen);
			}

			// Return root category title if category title doesn't exist
			if (!IsRootCategory(cat))
			{
				Category rootCat = GetRootCategory(cat);
				if (rootCat.subcategories.IndexOf(cat) == 0)
				{
					if (!string.IsNullOrEmpty(rootCat.titleScreen))
						return GetScreen(rootCat.titleScreen);
				}
			}

			// Look for previous category
			Category from = cat;
			while ((cat = GetCategoryPrevious(cat)) != null)
			{
				// A root reached from one of its subcategories gives its own last screen
				Screen s = cat.subcategories.Contains(from) ? (cat.screens.Count > 0 ? GetScreen(cat.screens[cat.screens.Count - 1]) : null) : GetScreenLast(cat);
				if (s != null)
				{
					return s;
				}
			}

			return null;
		}

		/// <summary>
		/// Reverse of GetScreenFirst: last subcategory's last page wins over the category's own
		/// screens.
		/// </summary>
		public Screen GetScreenLast(Category cat)
		{
			// Search through subcategories (Title or first screen) (starting from the last one)
			// (recursive)
			if (cat.subcategories.Count > 0)
			{
				Screen s = null;
				for (int i = cat.subcategories.Count-1; i >= 0; i--)
				{
					s = GetScreenLast(cat.subcategories[i]);
					if (s != null)
						return s;
				}
			}

			// Last screen or null
			if (cat.screens.Count > 0)
			{
				return GetScreen(cat.screens[cat.screens.Count - 1]);
			}

			// Last title
			else if (!string.IsNullOrEmpty(cat.titleScreen))
			{
				return GetScreen(cat.titleScreen);
			}

			return null;
		}

		/// <summary>
		/// Previous in depth-first order: from a subcategory to its preceding sibling or root; from
		/// a root to the last subcategory of the previous root.
		/// </summary>
		public Category GetCategoryPrevious(Category category)
		{
			Category cat = category;
			if (!IsRootCategory(cat))
			{
				Category rootCat = GetRootCategory(cat);
				int sub = rootCat.subcategories.IndexOf(cat);
				if (sub > 0)
					return rootCat.subcategories[sub - 1];
				else // go to root cat
					return rootCat;
			}

			// Look for the previous category - last subcategory
			int index = categories.IndexOf(cat);
			if (index > 0)
			{
				Category prevCat = categories[index - 1];
				if (prevCat.subcategories.Count > 0)
					return prevCat.subcategories[prevCat.subcategories.Count - 1];
				return prevCat;
			}

			//Start of categories
			return null;
		}
	}
}
