/*
 * Draws a temporary yellow square outline at a world position and yaw, keeping at most one: each
 * call destroys the previous root, builds four collider-free cube beams under a new one, and
 * schedules it for removal after 30 seconds.
 */
using UnityEngine;

namespace ZalvaTor
{
    internal static class BoardJobPreview
    {
        private static GameObject _view;
        internal static void Show(Vector3 center, float yaw,
            float radius)
        {
            if (_view)
                Object.Destroy(_view);
            _view = new GameObject(
                "Public blueprint footprint");
            _view.transform.position = center +
                Vector3.up * 0.1f;
            _view.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            // Each offset is the midpoint of one side of the square, so radius 2 gives a 4 by 4
            // outline.
            Vector3[] corners =
            {
                new Vector3(-radius, 0f, 0f),
                new Vector3(radius, 0f, 0f),
                new Vector3(0f, 0f, -radius),
                new Vector3(0f, 0f, radius)
            };
            foreach (Vector3 corner in corners)
            {
                GameObject beam =
                    GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Removed immediately so the beams never take part in physics.
                Object.DestroyImmediate(beam.GetComponent<Collider>());
                beam.transform.SetParent(_view.transform, false);
                beam.transform.localPosition = corner;
                beam.transform.localScale = corner.x == 0f
                    ? new Vector3(radius * 2f, 0.06f, 0.06f)
                    : new Vector3(0.06f, 0.06f, radius * 2f);
                beam.GetComponent<Renderer>().material.color = Color.yellow;
            }
            Object.Destroy(_view, 30f);
        }
    }
}
