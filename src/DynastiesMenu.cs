/*
 * Adds a carved-wood wordmark and a version line under the largest visible logo image of the
 * game's main menu, and shows them only while the menu branding setting is on and the main menu is
 * active. Update polls for the logo once per second until it builds or finds the title object, and
 * after that only repositions it and toggles its visibility every frame. LoadWoodWordmark decodes
 * an embedded PNG once and crops it to its opaque pixels. When the game is started with a
 * self-check flag, the Start coroutine checks the result, writes a text report and a screenshot to
 * the game folder, and then quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalvaTor
{
    internal sealed class DynastiesMenu : MonoBehaviour
    {
        /// <summary>
        /// Root of the branding, parented under the chosen logo image; it stays null until the logo
        /// is found, and Unity's null check also treats it as missing once it has been destroyed.
        /// </summary>
        private GameObject _title;
        /// <summary>
        /// Cached decoded texture and the cropped sprite made from it, kept so the PNG is decoded
        /// once and both can be destroyed in OnDestroy.
        /// </summary>
        private Texture2D _woodTexture;
        private Sprite _woodSprite;
        /// <summary>
        /// Unscaled time before which no new logo search runs, so the hierarchy scan happens at
        /// most once per second.
        /// </summary>
        private float _nextSearch;

        internal GameObject Title => _title;

        /// <summary>
        /// Runs in two phases: while no title exists it throttles and tries to build one, and once
        /// one exists it only keeps its position and visibility in sync.
        /// </summary>
        private void Update()
        {
            if (_title)
            {
                PositionTitle();
                // Visible only when the setting is on, the startup instance still exists and the
                // main menu is active in the hierarchy, so hiding the menu or switching the
                // setting off hides the branding on the next frame.
                _title.SetActive(DynastyPlugin.Instance.MenuBranding.Value && FejdStartup.instance
                                 && FejdStartup.instance.m_mainMenu.activeInHierarchy);
                return;
            }

            // With the setting off and no title yet, no search or construction happens at all.
            if (!DynastyPlugin.Instance.MenuBranding.Value || Time.unscaledTime < _nextSearch) return;
            _nextSearch = Time.unscaledTime + 1f;
            FejdStartup startup = FejdStartup.instance;
            // The version label is required because its font is the fallback used for the version
            // text further down.
            if (!startup || !startup.m_mainMenu || !startup.m_mainMenu.activeInHierarchy || !startup.m_versionLabel)
            {
                return;
            }

            // Scans the root's whole hierarchy, including inactive objects, but keeps only active
            // images with a sprite whose object name or sprite name contains "logo", ignoring
            // case; the image with the largest rect area wins.
            Image lockup = startup.m_mainMenu.transform.root
                .GetComponentsInChildren<Image>(true)
                .Where(i => i.gameObject.activeInHierarchy && i.sprite && (i.name.IndexOf("logo",
                                StringComparison.OrdinalIgnoreCase) >= 0
                                                                     || i.sprite.name.IndexOf("logo",
                                                                         StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderByDescending(i => i.gameObject.activeInHierarchy)
                .ThenByDescending(i => i.rectTransform.rect.width * i.rectTransform.rect.height)
                .FirstOrDefault();
            if (!lockup) return;

            // If a title already sits under the logo, it is adopted instead of building a second
            // copy.
            Transform existing = lockup.transform.Find("DynastiesTitle");
            if (existing)
            {
                _title = existing.gameObject;
                return;
            }

            _title = new GameObject("DynastiesTitle", typeof(RectTransform));
            RectTransform title = _title.GetComponent<RectTransform>();
            title.SetParent(lockup.transform, false);
            // Anchor and pivot sit at the top centre of the logo, so PositionTitle's offset
            // measures downward from the logo's top edge.
            title.anchorMin = title.anchorMax = new Vector2(0.5f, 1f);
            title.pivot = new Vector2(0.5f, 1f);
            PositionTitle();
            // Taller than Valheim's native title-to-version-label gap, while still text-sized.
            title.sizeDelta = new Vector2(480f, 116f);

            GameObject wordmarkObject = new GameObject("CarvedWoodWordmark",
                typeof(RectTransform), typeof(Image));
            RectTransform wordmarkRect = wordmarkObject.GetComponent<RectTransform>();
            wordmarkRect.SetParent(title, false);
            wordmarkRect.anchorMin = wordmarkRect.anchorMax = new Vector2(0.5f, 1f);
            wordmarkRect.pivot = new Vector2(0.5f, 1f);
            // The wordmark takes the top 89 of the 116 units and the version text the bottom 22,
            // which leaves a 5-unit gap between them.
            wordmarkRect.sizeDelta = new Vector2(480f, 89f);
            Image wordmark = wordmarkObject.GetComponent<Image>();
            wordmark.sprite = LoadWoodWordmark();
            wordmark.preserveAspect = true;
            wordmark.raycastTarget = false;
            // Neither graphic takes raycasts or masking, so the branding never blocks clicks on
            // menu buttons and is never clipped by a parent mask.
            wordmark.maskable = false;

            GameObject versionObject = new GameObject("DynastiesVersion", typeof(RectTransform));
            RectTransform versionRect = versionObject.GetComponent<RectTransform>();
            versionRect.SetParent(title, false);
            // The text component is added while the object is inactive, and the object is turned
            // on again only after a font has been assigned.
            versionObject.SetActive(false);
            versionObject.AddComponent<TextMeshProUGUI>();
            versionRect.anchorMin = versionRect.anchorMax = new Vector2(0.5f, 0f);
            versionRect.pivot = new Vector2(0.5f, 0f);
            versionRect.sizeDelta = new Vector2(480f, 22f);
            TextMeshProUGUI version = versionObject.GetComponent<TextMeshProUGUI>();
            // The menu version, below the carved 0, 1, 2, 3 stroke bottoms.
            TMP_Text nativeText = startup.m_mainMenu.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault(t => t.font);
            // Uses the font of the first text under the main menu that has one, and the version
            // label's font if there is none.
            version.font = nativeText ? nativeText.font : startup.m_versionLabel.font;
            versionObject.SetActive(true);
            version.text = "<cspace=2>ZalvaTor 0.2.5-alpha.1</cspace>";
            version.fontSize = 15f;
            version.alignment = TextAlignmentOptions.Center;
            version.color = new Color(1f, 0.78f, 0.38f);
            version.raycastTarget = false;
            version.maskable = false;
            version.textWrappingMode = TextWrappingModes.NoWrap;

            // Visibility here depends only on the setting; the next Update also requires the main
            // menu to be active.
            _title.SetActive(DynastyPlugin.Instance.MenuBranding.Value);
        }

        /// <summary>
        /// Recomputes the offset every frame so the title follows the logo if its width changes,
        /// for example with resolution.
        /// </summary>
        private void PositionTitle()
        {
            RectTransform rect = (RectTransform)_title.transform;
            RectTransform parent = (RectTransform)rect.parent;
            // Start where the native title ends: about 343 pixels on the
            // 782-pixel-wide main lockup.
            rect.anchoredPosition = new Vector2(0f, -parent.rect.width * 0.44f);
        }

        /// <summary>
        /// Returns the cached sprite after the first call; otherwise it decodes the embedded PNG,
        /// finds the bounds of the pixels with alpha above 16, pads them and builds a centred
        /// sprite at 100 pixels per unit.
        /// </summary>
        private Sprite LoadWoodWordmark()
        {
            if (_woodSprite) return _woodSprite;
            using Stream source = typeof(DynastiesMenu).Assembly.GetManifestResourceStream(
                                      "ZalvaTor.Assets.dynasties-wood.png")
                                  ?? throw new InvalidOperationException(
                                      "Embedded Dynasties wood wordmark is missing.");
            using MemoryStream memory = new MemoryStream();
            source.CopyTo(memory);

            // The 2×2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's own dimensions.
            _woodTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "Dynasties oak lettering",
                wrapMode = TextureWrapMode.Clamp
            };
            if (!ImageConversion.LoadImage(_woodTexture, memory.ToArray()))
                throw new InvalidOperationException("Unable to load the Dynasties wood wordmark.");

            // Give the displayed carved letters maximum resolution; the source
            // gradient around them is only helpful while drawing/compositing.
            Color32[] pixels = _woodTexture.GetPixels32();
            int width = _woodTexture.width;
            int height = _woodTexture.height;
            // The bounds start inverted (left = width, right = 0) so that the first opaque pixel
            // sets all four; if none is found they stay inverted and the empty check below throws.
            int left = width;
            int right = 0;
            int bottom = height;
            int top = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Pixel rows run from the bottom, so bottom and top here are row indices in
                    // the texture's own orientation, which matches Sprite.Create's rect.
                    if (pixels[y * width + x].a <= 16) continue;
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    bottom = Math.Min(bottom, y);
                    top = Math.Max(top, y);
                }
            }

            if (left > right || bottom > top)
            {
                throw new InvalidOperationException("The Dynasties wordmark is empty.");
            }

            const int padding = 8;
            left = Math.Max(0, left - padding);
            bottom = Math.Max(0, bottom - padding);
            // right and top are inclusive maxima, so +1 makes them exclusive before padding; for
            // opaque columns 10 to 500 on a 600-wide image the crop runs from 2 to 509, 507 pixels
            // wide.
            right = Math.Min(width, right + 1 + padding);
            top = Math.Min(height, top + 1 + padding);
            _woodSprite = Sprite.Create(_woodTexture, new Rect(left, bottom,
                    right - left, top - bottom), new Vector2(0.5f, 0.5f), 100f);
            _woodSprite.name = "Dynasties carved oak";
            // Uploads the texture and marks it no longer readable, freeing the CPU copy;
            // GetPixels32 above must run before this call.
            _woodTexture.Apply(false, true);
            return _woodSprite;
        }

        /// <summary>
        /// Destroys everything this component created, so no branding objects or textures outlive
        /// it.
        /// </summary>
        private void OnDestroy()
        {
            if (_title) Destroy(_title);
            if (_woodSprite) Destroy(_woodSprite);
            if (_woodTexture) Destroy(_woodTexture);
        }

        /// <summary>
        /// Runs only when the game is started with "-dynasties-menu-test"; it waits up to 55 real
        /// seconds for the title, then another 4 seconds, and writes each result to a report file.
        /// </summary>
        private IEnumerator Start()
        {
            if (!Environment.GetCommandLineArgs().Contains("-dynasties-menu-test")) yield break;
            Game.m_hasStartedOnce = true;
            float deadline = Time.realtimeSinceStartup + 55f;
            while (!_title && Time.realtimeSinceStartup < deadline) yield return null;
            yield return new WaitForSecondsRealtime(4f);

            string report = Path.Combine(Paths.GameRootPath, "dynasties-menu-test.txt");
            // C# allows no yield return inside a try block that has a catch, so this block holds
            // only checks that need no frame, and the frame-stepping checks follow after it.
            try
            {
                FejdStartup startup = FejdStartup.instance;
                if (!startup || !_title)
                {
                    // When the menu or title is missing, the report instead lists every Graphic
                    // with its type, name, parent and sprite, to show what the logo search saw.
                    File.WriteAllText(report, "Startup=" + (bool)startup + "\n" + string.Join("\n",
                                                  FindObjectsByType<Graphic>(FindObjectsInactive.Include,
                                                          FindObjectsSortMode.None)
                                                      .Select(g => g.GetType().Name + " " + g.name +
                                                                   " parent=" + g.transform.parent?.name +
                                                                   " sprite=" +
                                                                   (g is Image img && img.sprite
                                                                       ? img.sprite.name
                                                                       : ""))));
                    throw new Exception("Native menu or Dynasties title missing.");
                }

                Transform lockup = _title.transform.parent;
                File.WriteAllText(report, "Logo: " + lockup.name + " " + ((RectTransform)lockup).rect + "\n");
                TextMeshProUGUI text = _title.GetComponentInChildren<TextMeshProUGUI>();
                text.ForceMeshUpdate();
                Image wordmark = _title.GetComponentInChildren<Image>();
                File.AppendAllText(report,
                    "Title active=" + _title.activeInHierarchy +
                    " chars=" + text.textInfo.characterCount +
                    " rect=" + text.rectTransform.rect +
                    " scale=" + text.transform.lossyScale +
                    " color=" + text.color + "\n");
                File.AppendAllText(report,
                    "Parents=" + string.Join(";", _title.GetComponentsInParent<CanvasGroup>(true)
                        .Select(c => c.name + ":" + c.alpha)) +
                    " masks=" + string.Join(";", _title.GetComponentsInParent<Mask>(true).Select(m => m.name)) + "\n");
                if (!_title.activeInHierarchy || text.textInfo.characterCount == 0)
                {
                    throw new Exception("Title is not visible in the active menu hierarchy.");
                }

                // The width check compares against the 480-unit layout width, so a wordmark that
                // collapsed or failed to lay out counts as missing.
                if (!wordmark || !wordmark.sprite || wordmark.rectTransform.rect.width < 450f)
                {
                    throw new Exception("Wood wordmark is missing.");
                }

                if (_title.GetComponentsInChildren<Graphic>().Any(g => g.raycastTarget)) throw new Exception(
                    "Branding intercepts clicks.");
                File.AppendAllText(report, "Wood sprite=" + wordmark.sprite.rect +
                                           " display=" + wordmark.rectTransform.rect +
                                           " root=" + ((RectTransform)_title.transform).rect + "\n");
                Capture(_title.GetComponentInParent<Canvas>().rootCanvas, "dynasties-menu.png");
                File.AppendAllText(report,
                    "PASS Native menu branding renders without intercepting input.\n");
            }
            catch (Exception e)
            {
                File.AppendAllText(report, "FAILED " + e);
                // Any failure is written out with its exception and ends the game straight away,
                // so the checks that follow are skipped.
                Application.Quit();
                yield break;
            }

            // Exercise the actual configuration manager binding used by F5 and
            // the Configuration Manager GUI.
            bool wasEnabled = DynastyPlugin.Instance.MenuBranding.Value;
            // Each change is followed by one frame so Update can apply it before the title's own
            // active flag is read.
            DynastyPlugin.Instance.MenuBranding.Value = false;
            yield return null;
            bool hidden = _title && !_title.activeSelf;
            DynastyPlugin.Instance.MenuBranding.Value = wasEnabled;
            yield return null;
            File.AppendAllText(report, hidden && _title && _title.activeInHierarchy
                ? "PASS Configuration hides and restores branding. DYNASTIES_MENU_PASSED\n"
                : "FAILED Configuration toggle.\n");

            // Hides the whole main menu to confirm Update deactivates the title, then shows it
            // again and checks it returns.
            GameObject menu = FejdStartup.instance.m_mainMenu;
            menu.SetActive(false);
            yield return null;
            bool hiddenOutsideMenu = _title && !_title.activeSelf;
            menu.SetActive(true);
            yield return null;
            File.AppendAllText(report, hiddenOutsideMenu && _title && _title.activeInHierarchy
                ? "PASS Branding follows main-menu visibility.\n"
                : "FAILED Main-menu visibility.\n");
            Application.Quit();
        }

        /// <summary>
        /// Renders only the given canvas to a PNG of screen size by moving all of its objects to
        /// layer 31 and drawing them with a temporary camera that sees only that layer.
        /// </summary>
        private static void Capture(Canvas canvas, string file)
        {
            GameObject cameraObject = new GameObject("Dynasties menu test camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            // The camera stays disabled so it draws only when Render is called explicitly below.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.04f, 0.05f, 0.06f);
            camera.cullingMask = 1 << 31;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 10f;
            Transform[] transforms = canvas.GetComponentsInChildren<Transform>(true);
            // Each object's original layer is saved in the same order as transforms, so the
            // finally block can restore them by index.
            int[] layers = transforms.Select(t => t.gameObject.layer).ToArray();
            RenderMode originalMode = canvas.renderMode;
            Camera originalCamera = canvas.worldCamera;
            float originalPlane = canvas.planeDistance;
            int width = Screen.width;
            int height = Screen.height;
            RenderTexture target = new RenderTexture(width, height, 24);
            Texture2D image = new Texture2D(width, height, TextureFormat.RGB24, false);
            RenderTexture previous = RenderTexture.active;
            try
            {
                // Use a layer no game camera renders so the title remains
                // without the menu's animated monster background.
                foreach (Transform t in transforms) t.gameObject.layer = 31;
                camera.targetTexture = target;
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                // A plane distance of 1 places the canvas inside the camera's 0.1 to 10 clip
                // range.
                canvas.planeDistance = 1f;
                Canvas.ForceUpdateCanvases();
                camera.Render();
                RenderTexture.active = target;
                // ReadPixels copies from the active render target, which is why target is made
                // active first and the earlier one is restored afterwards.
                image.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                image.Apply();
                File.WriteAllBytes(Path.Combine(Paths.GameRootPath, file), ImageConversion.EncodeToPNG(image));
            }
            finally
            {
                // Puts back the canvas mode, camera, plane distance, layers and active render
                // texture even when rendering or writing the file throws, and then frees the
                // temporary objects.
                canvas.renderMode = originalMode;
                canvas.worldCamera = originalCamera;
                canvas.planeDistance = originalPlane;
                for (int i = 0; i < transforms.Length; i++) transforms[i].gameObject.layer = layers[i];
                RenderTexture.active = previous;
                camera.targetTexture = null;
                Destroy(cameraObject);
                Destroy(image);
                target.Release();
                Destroy(target);
            }
        }
    }
}
