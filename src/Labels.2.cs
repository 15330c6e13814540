/*
 * Labels are reused from pass to pass: Begin rewinds the count, each Put fills the next label in
 * order, growing the pool or replacing a destroyed entry, and End hides the labels the pass left
 * over. Make also works on its own, producing a bare centred text copy of a template.
 */
using System.Collections.Generic;
using Object = UnityEngine.Object;
using TMPro;
using UnityEngine;

namespace Map3D;

// A pool of text labels, each a TextMeshPro copied from a template and parented to a given
// transform. Labels unused in a pass are hidden.
internal sealed class Labels
{
    readonly TextMeshPro _template;
    readonly Transform _parent;
    /// <summary>
    /// Each label is paired with the text last given to it, so unchanged text is not assigned again
    /// on every pass.
    /// </summary>
    readonly List<(TextMeshPro tmp, string last)> _all = new();
    readonly int _sorting, _order;
    /// <summary>
    /// Labels filled since Begin; this is also the index of the next one Put fills.
    /// </summary>
    int _used;

    public Labels(TextMeshPro template, Transform parent, int sorting, int order)
    {
        _template = template;
        _parent = parent;
        _sorting = sorting;
        _order = order;
    }

    // Whether the parent and the template still exist.
    public bool Alive => _parent != null && !_parent.WasCollected && _template != null && !_template.WasCollected;

    public void Begin() => _used = 0;

    // (x, y) in the parent's local space.
    public void Put(string text, float x, float y, Color colour, float size)
    {
        // At most 96 labels per pass; further calls are dropped without a trace.
        if (_used >= 96) return;

        // The pool grows by one only when every existing label is already in use.
        if (_used == _all.Count)
            _all.Add((Make(_template, _parent, _parent.gameObject.layer, _sorting, _order), null));
        var (tmp, last) = _all[_used];
        // A label destroyed from outside is replaced in the same slot, with last reset to null so
        // its text gets set.
        if (tmp == null || tmp.WasCollected)
        {
            (tmp, last) = (_all[_used] = (Make(_template, _parent, _parent.gameObject.layer, _sorting, _order), null));
        }
        if (last != text) { tmp.text = text; _all[_used] = (tmp, text); }
        if (tmp.fontSize != size) tmp.fontSize = size;
        tmp.color = colour;
        tmp.rectTransform.localPosition = new Vector3(x, y, 0f);
        if (!tmp.gameObject.activeSelf) tmp.gameObject.SetActive(true);
        _used++;
    }

    // Hides what the pass did not use.
    public void End()
    {
        for (int i = _used; i < _all.Count; i++)
        {
            TextMeshPro tmp = _all[i].tmp;
            if (tmp != null && !tmp.WasCollected && tmp.gameObject.activeSelf) tmp.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Covers every pooled label, including those End has hidden.
    /// </summary>
    public void Layer(int layer)
    {
        foreach ((TextMeshPro tmp, string _) in _all)
        {
            if (tmp != null && !tmp.WasCollected) tmp.gameObject.layer = layer;
        }
    }

    public static TextMeshPro Make(TextMeshPro template, Transform parent, int layer, int sorting, int order)
    {
        GameObject o = Object.Instantiate(template.gameObject, parent);
        o.name = "3DMap text";
        o.layer = layer;
        o.SetActive(true);
        // The copy keeps only the text itself: its children and every other behaviour go.
        for (int i = o.transform.childCount - 1; 0 <= i; i--) Object.Destroy(o.transform.GetChild(i).gameObject);
        // Removes every MonoBehaviour that does not cast to TextMeshPro.
        foreach (MonoBehaviour c in o.GetComponents<MonoBehaviour>())
            if (c != null && c.TryCast<TextMeshPro>() == null) Object.Destroy(c);
        TextMeshPro tmp = o.GetComponent<TextMeshPro>();
        tmp.richText = true; tmp.enableWordWrapping = false;
        tmp.overflowMode = TextOverflowModes.Overflow;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableAutoSizing = false;
        tmp.color = Color.white;

        tmp.text = "";
        MeshRenderer mr = o.GetComponent<MeshRenderer>();
        if (mr != null) { mr.sortingLayerID = sorting; mr.sortingOrder = order; }

        RectTransform rt = tmp.rectTransform;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        // A 400 × 30 box centred on the label's position; the Overflow mode lets longer text spill
        // past it.
        rt.sizeDelta = new Vector2(400f, 30f);
        rt.localPosition = Vector3.zero;
        rt.localRotation = Quaternion.identity;
        rt.localScale = Vector3.one;
        return tmp;
    }
}
