// Stand-in for the engine's Sprite (UnityEngine), the image type that UI Image holds; it draws nothing; see README.
namespace UnityEngine
{
    public sealed class Sprite : Object { }
}
