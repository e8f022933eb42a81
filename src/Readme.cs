/*
 * Stores a Unity asset holding an icon, a title and an ordered list of heading, text and link
 * sections.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

public class Readme : ScriptableObject
{
	public Texture2D icon;

	public string title;

	public Section[] sections;

	public bool loadedLayout;

	/// <summary>
	/// Serializable lets Unity save each Section inside the asset's sections array.
	/// </summary>
	[Serializable]
	public class Section
	{
		public string heading;

		public string text;

		public string linkText;

		public string url;
	}
}
