// Stand-in for Unity's UI components that the guild icon uses: Image, Shadow, Outline.
namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite { get; set; }

        public bool preserveAspect { get; set; }
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; }

        public Vector2 effectDistance { get; set; }
    }

    public class Outline : Shadow
    {
    }
}
