/*
 * Readme is a data asset with a title, icon and heading/text/link sections; SceneAnnotation is an
 * edit-mode component ordered by id, then headline.
 */
using System;
using UnityEngine;

public class Readme : ScriptableObject
{
    public Texture2D icon;
    public string title;
    public Section[] sections;
    public bool loadedLayout;

    [Serializable]
    public class Section
    {
        public string heading;
        public string text;
        public string linkText;
        public string url;
    }
}

[ExecuteInEditMode]
public class SceneAnnotation : MonoBehaviour, IComparable<SceneAnnotation>
{
    public string headline = "Headline Goes Here";
    public TextAsset textAsset;
    public int id;

    public void OnDrawGizmos()
    {
    }

    public int CompareTo(SceneAnnotation other)
    {
        // Ordinal fallback, e.g. same id: "B" sorts before "a".
        int res = id.CompareTo(other.id);
        if (res == 0)
            res = string.Compare(headline, other.headline, StringComparison.Ordinal);

        return res;
    }
}
