// Stand-in for TextMesh Pro's text components: plain text holders that let the mod run here.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
