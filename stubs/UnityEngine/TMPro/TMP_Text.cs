// Stand-in for TextMeshPro's TMP_Text: a text component the mod only switches off.
namespace TMPro;
public class TMP_Text : UnityEngine.Behaviour { }
