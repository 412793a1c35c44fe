// Stand-in for Unity's Sprite (only passed as null by the plugin).
namespace UnityEngine { public class Sprite : Object { } }
