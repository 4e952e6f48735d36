// Stand-in for TextMeshPro: texts with a virtual text property and a font asset, starting with a
// default font.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public TMP_FontAsset()
        {
            material = new Material();
        }

        public Material material { get; }
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private static TMP_FontAsset defaultFont;
        private string content;

        protected TMP_Text()
        {
            if (!defaultFont)
                defaultFont = new TMP_FontAsset { name = "LiberationSans SDF" };
            font = defaultFont;
            fontSharedMaterial = defaultFont.material;
        }

        public virtual string text
        {
            get => content;
            // Patched by the plugins, so it must stay a real call.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => content = value;
        }

        public TMP_FontAsset font { get; set; }

        public Material fontSharedMaterial { get; set; }

        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
