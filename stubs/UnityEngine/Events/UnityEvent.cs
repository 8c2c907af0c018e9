// Stand-in for UnityEngine.Events' UnityEvent: a listener list the mod only replaces.
namespace UnityEngine.Events;
public class UnityEvent { }
