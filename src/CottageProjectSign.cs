/*
 * Builds a wooden project sign on a cottage plot and keeps its text in step with the plot's state.
 * Start finds the plot, borrows the font from the game's sign prefab and a wood material from the
 * beam prefab, then creates a board, two posts and a text object as children. Update calls Refresh
 * at most every three seconds. The two copied materials belong to this component and are destroyed
 * with it.
 */
using System.Linq;
using TMPro;
using UnityEngine;

namespace ZalvaTor;

public sealed class CottageProjectSign : MonoBehaviour {
    private CottagePlot _plot;
    private TextMeshPro _text;
    private float _next;
    private Material _wood;
    private Material _ink;
    /// <summary>
    /// Only the materials made with new Material are destroyed; the prefab materials they were
    /// copied from are left alone.
    /// </summary>
    private void OnDestroy() { if (_wood) Destroy(_wood); if (_ink) Destroy(_ink); }

private void Start() {
        _plot = GetComponent<CottagePlot>();
        var template = ZNetScene.instance.GetPrefab("sign")?.GetComponentInChildren<TMP_Text>(true);
        // If this bails out, _text stays null, so every later Refresh returns at once and no sign
        // is built.
        if (!_plot || !template || !template.font) return;
        // Wood material from Valheim's wood beam, skipping snow variants; copied so shared materials stay untouched.
        var wood = ZNetScene.instance.GetPrefab("wood_beam").GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).First(m => m && !m.shader.name.ToLowerInvariant().Contains("snow"));
        var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
        board.name = "Construction project sign"; board.transform.SetParent(transform, false);
        board.transform.localPosition = new Vector3(0f, 1.25f, 0f);
        board.transform.localScale = new Vector3(2.1f, .8f, .08f);
        // Removing the primitive's collider leaves the board purely visual.
        Destroy(board.GetComponent<Collider>());
        _wood = new Material(wood); board.GetComponent<MeshRenderer>().sharedMaterial = _wood;
        // Posts at ±0.82 sit inside the 2.1-wide board, whose edges are at ±1.05.
        foreach (var x in new[] {-.82f, .82f}) {
            var post = GameObject.CreatePrimitive(PrimitiveType.Cube); post.name = "Construction sign support";
            post.transform.SetParent(transform, false);
            post.transform.localPosition = new Vector3(x, .45f, 0f);
            post.transform.localScale = new Vector3(.06f, .9f, .06f);
            Destroy(post.GetComponent<Collider>());
            post.GetComponent<MeshRenderer>().sharedMaterial = _wood;
        }
        var build = new GameObject("Construction status");
        build.SetActive(false); // Configure the text before it becomes active.
        build.transform.SetParent(transform, false);
        // A z of -0.06 puts the text just in front of the board's face, which is at -0.04.
        build.transform.localPosition = new Vector3(0f, 1.25f, -.06f);
        _text = build.AddComponent<TextMeshPro>();
        _text.font = template.font;
        // Copy the sign's font material so the ink tint stays local to this sign.
        _ink = new Material(template.fontSharedMaterial);
        _ink.SetColor(ShaderUtilities.ID_FaceColor, new Color(1f, .95f, .80f));
        _text.fontSharedMaterial = _ink;
        _text.rectTransform.sizeDelta = new Vector2(1.95f, .7f);
        _text.alignment = TextAlignmentOptions.Center;
        _text.enableAutoSizing = true;
        _text.fontSizeMin = 1f; _text.fontSizeMax = 3f;
        _text.textWrappingMode = TextWrappingModes.NoWrap; _text.color = Color.white;
        build.SetActive(true);
        Refresh();
    }

    /// <summary>
    /// _next starts at 0, so the first Update refreshes; after that it refreshes once per three
    /// seconds.
    /// </summary>
    private void Update() { if (Time.time < _next) return; _next = Time.time + 3f; Refresh(); }

    private void Refresh() {
        if (!_plot || !_text) return;
        var p = _plot;
        var kind = p.FourBeds ? "Four-bed home" : "Cottage";
        // Completed takes precedence over approval; an approved plot with 3 of 8 parts built, not
        // paused, reads "3 / 8 | Building".
        var status = p.Completed ? "Completed" : !p.Approved ? "Awaiting approval" : p.Progress + " / " + p.Parts.Length + " | " + (p.Paused ? "Paused" : "Building");
        var next = kind + "\n" + status;
        // Assigning only when the string differs avoids re-laying out the auto-sized text on every
        // refresh.
        if (_text.text != next) _text.text = next;
    }
}
