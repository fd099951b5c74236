// Stand-in for Unity's TextMeshPro and UI packages (TMPro, UnityEngine.UI), which cannot be had here: text and
// image elements that hold what the HUD shows.
namespace TMPro
{
	public class TextMeshProUGUI : UnityEngine.Component { public string text = ""; }
	public class TMP_InputField : UnityEngine.Component { public string text = ""; }
}

namespace UnityEngine.UI
{
	public class Image : Component { public float fillAmount; }
}
