using System;
using UnityEngine;

/// <summary>
/// Asset to display information and resources in the inspector.
/// </summary>
public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public Section[] sections;
    /// <summary>
    /// Only a flag is stored here; whatever reads it is elsewhere.
    /// </summary>
    public bool loadedLayout;

    /// <summary>
    /// Serializable so section arrays are saved with the asset and can be edited in the inspector.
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
