// Stand-in for TextMeshPro's text components and the post-processing stack's behaviour: they keep what is set; nothing is drawn.
namespace TMPro
{
    using UnityEngine;

    public abstract class TMP_Text : Behaviour
    {
        protected string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public Color color = Color.white;
        public float fontSize = 36f;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
}

namespace UnityEngine.PostProcessing
{
    public abstract class PostProcessingModel
    {
        bool m_Enabled;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
    }
    /// <summary>
    /// Keeps only the on/off switch, unlike the post-processing stack's BloomModel, which also
    /// holds bloom settings.
    /// </summary>
    public class BloomModel : PostProcessingModel
    {
    }
    public class PostProcessingProfile : ScriptableObject
    {
        public BloomModel bloom = new();
    }
    public class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }
}
