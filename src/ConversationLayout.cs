using System;

namespace ZalvaTor
{
    // Pure layout constraints for the native-resolution conversation menu.
    internal static class ConversationLayout
    {
        // Hidden child bounds fit about eighteen lines of width 640 text at
        // size 24. Longer content scrolls internally instead of moving Trade.
        internal static float ResponseHeight(float preferred)
        {
            // A non-finite height falls back to the 240 minimum, so layout never receives NaN.
            if (float.IsNaN(preferred) || float.IsInfinity(preferred)) return 240f;
            // Clamped to 240..430. Any text taller than 430 scrolls inside the viewport.
            return Math.Max(240f, Math.Min(430f, preferred));
        }

        internal static float PanelScale(int screenWidth, int screenHeight,
            float windowWidth, float windowHeight, float requestedScale)
        {
            return ScaleForFrame(screenWidth, screenHeight, windowWidth, windowHeight,
                requestedScale, 0f);
        }

        // The root has sixteen pixels of margin around an eighty pixel bottom
        // prompt. Menus use that same off-center frame so their choice area is
        // visually centered rather than cramped against the lower edge.
        internal static float Scale(int screenWidth, int screenHeight,
            float windowWidth, float windowHeight, float requestedScale)
        {
            // A 40 offset is half of the 80 pixel prompt, which shifts the fitting frame so the
            // menu reads as centered.
            return ScaleForFrame(screenWidth, screenHeight, windowWidth, windowHeight,
                requestedScale, 40f);
        }

        private static float ScaleForFrame(int screenWidth, int screenHeight,
            float windowWidth, float windowHeight, float requestedScale, float bottomOffset)
        {
            // Both screen sides must exceed the 32 pixels of total margin, or the fit ratios below
            // would be zero or negative.
            if (screenWidth <= 32 || screenHeight <= 32 || windowWidth <= 0f ||
                windowHeight <= 0f)
            {
                throw new ArgumentOutOfRangeException("Conversation display dimensions must be positive");
            }
            if (float.IsNaN(requestedScale) || float.IsInfinity(requestedScale) ||
                requestedScale <= 0f) requestedScale = 1f;
            // Takes the smaller of the 1080p-relative scale and the largest scale that still fits.
            // At 1280x720 with a 900x600 window and scale 1, Scale gives min(0.667, min(1.387,
            // 1.0)) = 0.667.
            return Math.Min(
                Math.Min(screenWidth / 1920f, screenHeight / 1080f) * requestedScale,
                Math.Min((screenWidth - 32) / windowWidth,
                         (screenHeight - 32) / (windowHeight + bottomOffset)));
        }

        // Vertical position is top=0 and bottom=1. In unscaled native options
        // Up decreases the value, which scrolls toward higher response lines.
        internal static float Scroll(float position, float contentHeight, float viewportHeight,
            float keyboardAxis, float stickAxis, float deltaTime)
        {
            if (float.IsNaN(position) || float.IsInfinity(position)) position = 1f;
            position = Math.Max(0f, Math.Min(1f, position));
            if (float.IsNaN(contentHeight) || float.IsInfinity(contentHeight) ||
                float.IsNaN(viewportHeight) || float.IsInfinity(viewportHeight) ||
                viewportHeight <= 0f || contentHeight <= viewportHeight) return position;
            if (float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) || deltaTime <= 0f)
                return position;
            if (float.IsNaN(keyboardAxis) || float.IsInfinity(keyboardAxis)) keyboardAxis = 0f;
            if (float.IsNaN(stickAxis) || float.IsInfinity(stickAxis)) stickAxis = 0f;
            keyboardAxis = Math.Max(-1f, Math.Min(1f, keyboardAxis));
            stickAxis = Math.Max(-1f, Math.Min(1f, stickAxis));
            // A 0.2 deadzone is rescaled so travel past it still spans 0..1. An input of 0.6 gives
            // 0.5.
            float stick = Math.Abs(stickAxis) <= 0.2f ? 0f :
                Math.Sign(stickAxis) * (Math.Abs(stickAxis) - 0.2f) / 0.8f;
            // Any keyboard input overrides the stick. The two are never summed.
            float directional = keyboardAxis != 0f ? keyboardAxis : stick;
            // Scrolls 1.8 viewports per second, with a frame capped at 0.25 s. With content 860,
            // viewport 430 and axis 1 at 0.1 s, the position moves by 0.18.
            float next = position + directional * viewportHeight * 1.8f *
                Math.Min(deltaTime, 0.25f) / (contentHeight - viewportHeight);
            return Math.Max(0f, Math.Min(1f, next));
        }
    }
}
