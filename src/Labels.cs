/*
 * Keeps a growing pool of TextMeshPro labels under one parent and reuses them from frame to frame.
 * Begin rewinds the count, each Put takes the next pooled label (making it from the template when
 * it is missing or destroyed), and End hides whatever was not used. Work is saved by caching, on
 * each label, the last text and size set and the text its plate was fitted to. Plates are quads
 * with one tinted material from Gpu, parented to their text so they move and hide with it.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace Map3D;

// One TMP object per label, copied from one of the game's own texts so it keeps the game's font.
// Labels are handed out in order each frame between Begin and End; the unused ones are hidden.
internal sealed class Labels
{
	// A dark plate that can be put under a label so it stays readable over a busy map.
	private static readonly Color PlateColour = new Color(0.02f, 0.03f, 0.04f, 0.72f);
	/// <summary>
	/// Shared by every Labels instance, and remade when destroyed.
	/// </summary>
	private static Material _plate;

	/// <summary>
	/// Shown is the last string set on Text; Fitted and FittedSize are the string and size the
	/// Plate was last sized for.
	/// </summary>
	private sealed class Label { public TextMeshPro Text; public string Shown; public GameObject Plate; public string Fitted; public float FittedSize; }

	private readonly TextMeshPro _template;
	private readonly Transform _parent;
	/// <summary>
	/// The plate renders at _order and its text at _order + 1 within the _sorting layer, so the
	/// text stays above its plate.
	/// </summary>
	private readonly int _sorting, _order;
	private readonly List<Label> _all = new List<Label>();
	/// <summary>
	/// How many pooled labels Put has handed out since the last Begin.
	/// </summary>
	private int _used;

	public Labels(TextMeshPro template, Transform parent, int sorting, int order)
	{
		_template = template; _parent = parent; _sorting = sorting; _order = order;
	}

	public bool Alive => _parent != null && !_parent.WasCollected && _template != null && !_template.WasCollected;

	public void Begin() { _used = 0; }

	public void Put(string text, float x, float y, Color colour, float size, bool plate = false)
	{
		// At most 96 labels are drawn a frame; later calls are dropped without notice, so the pool
		// never grows past 96.
		if (_used >= 96) return;
		// The pool grows by one only when every existing label is already in use.
		if (_used == _all.Count) _all.Add(new Label());
		Label l = _all[_used];

		TextMeshPro tmp = l.Text;
		if (tmp == null || tmp.WasCollected)
		{
			// Made on the parent's layer rather than given one afterwards.
			l.Text = tmp = Make(_template, _parent, _parent.gameObject.layer, _sorting, _order + 1);
			// A fresh text has no string yet, and the old plate was a child of the lost text, so
			// both are redone.
			l.Shown = null;
			l.Plate = null;
		}

		// Setting the text re-parses it every time, so it is only set when it changed.
		if (l.Shown != text) { tmp.text = text; l.Shown = text; }
		if (tmp.fontSize != size) tmp.fontSize = size;
		tmp.color = colour;
		// x and y are local to the parent; z stays 0.
		tmp.rectTransform.localPosition = new Vector3(x, y, 0);
		if (!tmp.gameObject.activeSelf) tmp.gameObject.SetActive(true);

		if (plate) Plated(l, text, size);
		else if (l.Plate != null && !l.Plate.WasCollected && l.Plate.activeSelf) l.Plate.SetActive(false);

		_used++;
	}

	// A quad behind the text, drawn just below it. One shared material for every plate.
	private void Plated(Label l, string text, float size)
	{
		if (l.Plate == null || l.Plate.WasCollected)
		{
			if (_plate == null || _plate.WasCollected) _plate = Gpu.Tint(PlateColour);
			// Without the sprite shader no plate is made, and the next call tries again.
			if (_plate == null) return;
			GameObject go = new GameObject("3DMap plate");
			go.layer = l.Text.gameObject.layer;
			// As a child of the text, the plate follows the text's position and is hidden with it
			// by End.
			go.transform.SetParent(l.Text.transform, false);
			go.AddComponent<MeshFilter>().sharedMesh = Gpu.Quad;
			MeshRenderer mr = go.AddComponent<MeshRenderer>();
			mr.sharedMaterial = _plate;
			mr.sortingLayerID = _sorting;
			mr.sortingOrder = _order;
			mr.shadowCastingMode = ShadowCastingMode.Off;
			mr.receiveShadows = false;
			l.Plate = go; l.Fitted = null;
		}
		// Sized only when the string or size changed, since measuring the text lays it out.
		if (l.Fitted != text || l.FittedSize != size)
		{
			Vector2 want = l.Text.GetPreferredValues(text);
			// The quad is one unit across, so its scale is its size: text measuring 100 by 20 at
			// size 10 gets a 107 by 22.5 plate.
			l.Plate.transform.localScale = new Vector3(want.x + size * 0.7f, want.y + size * 0.25f, 1);
			l.Plate.transform.localPosition = Vector3.zero;
			l.Fitted = text; l.FittedSize = size;
		}
		if (!l.Plate.activeSelf) l.Plate.SetActive(true);
	}

	public void End()
	{
		// Only the texts are switched off; their plates, being children, go dark with them.
		for (int i = _used; i < _all.Count; i++)
		{
			TextMeshPro t = _all[i].Text;
			if (t != null && !t.WasCollected && t.gameObject.activeSelf) t.gameObject.SetActive(false);
		}
	}

	// Moves every label and its plate to the given layer.
	public void Layer(int layer)
	{
		// Covers every pooled label, used or hidden, so a label that is brought back later is
		// already on the new layer.
		foreach (Label l in _all)
		{
			if (l.Text != null && !l.Text.WasCollected) l.Text.gameObject.layer = layer;
			if (l.Plate != null && !l.Plate.WasCollected) l.Plate.layer = layer;
		}
	}

	public static TextMeshPro Make(TextMeshPro template, Transform parent, int layer, int sorting, int order)
	{
		// Unity defers Destroy to the end of the frame, so for that frame the copy still carries
		// the template's children and scripts.
		GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent);
		go.name = "3DMap text";
		go.layer = layer;
		go.SetActive(true);

		// The copy's children came with the template and are not wanted.
		for (int c = go.transform.childCount - 1; c >= 0; c--)
			UnityEngine.Object.Destroy(go.transform.GetChild(c).gameObject);

		// Only the TextMeshPro itself is kept; any other script copied from the template goes.
		foreach (MonoBehaviour m in go.GetComponents<MonoBehaviour>())
			if (m != null && m.TryCast<TextMeshPro>() == null) UnityEngine.Object.Destroy(m);

		TextMeshPro tmp = go.GetComponent<TextMeshPro>();
		tmp.richText = true;
		tmp.enableWordWrapping = false;
		tmp.overflowMode = TextOverflowModes.Overflow;
		tmp.alignment = TextAlignmentOptions.Center;
		tmp.enableAutoSizing = false;
		tmp.color = Color.white;
		// Cleared so the template's own string never shows.
		tmp.text = "";

		MeshRenderer mr = go.GetComponent<MeshRenderer>();
		if (mr != null) { mr.sortingLayerID = sorting; mr.sortingOrder = order; }

		// Centred on its own position, so a string keeps its place whatever its width.
		RectTransform rt = tmp.rectTransform;
		rt.pivot = new Vector2(0.5f, 0.5f);
		rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
		// The 400 by 30 box does not limit the text, because wrapping is off and overflow is
		// allowed.
		rt.sizeDelta = new Vector2(400, 30);
		rt.localPosition = Vector3.zero;
		rt.localRotation = Quaternion.identity;
		rt.localScale = Vector3.one;
		return tmp;
	}
}
