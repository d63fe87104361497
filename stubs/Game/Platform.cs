// Stand-in for the game's platform layer (Splatform) and soft asset references (SoftReferenceableAssets).
namespace Splatform
{
    // A player's account on a platform; the default value is nobody's.
    public struct PlatformUserID { }
}
namespace SoftReferenceableAssets
{
    // A reference to an asset that is usable (Asset) between Load and Release.
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        private readonly T m_asset;
        private int m_loads;
        public SoftReference(T asset) { m_asset = asset; m_loads = 0; }
        public T Asset => m_loads > 0 ? m_asset : null;
        public void Load() => m_loads++;
        public void Release() { if (m_loads > 0) m_loads--; }
    }
}
