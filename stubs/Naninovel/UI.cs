// Stand-in for Naninovel's UI texts: the TMPro text it derives (overriding text and calling the
// base), the printer's revealable text, and the backlog message.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

namespace Naninovel.UI
{
    public class NaninovelTMProText : TextMeshProUGUI
    {
        public override string text
        {
            get => base.text;
            // Patched by the plugins, so it must stay a real call.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => base.text = value;
        }
    }

    public class RevealableText : NaninovelTMProText
    {
    }

    public class BacklogMessageUI : MonoBehaviour
    {
    }
}
