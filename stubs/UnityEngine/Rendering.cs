// Stand-in for the engine's rendering and physics components: named assets (Material, Mesh,
// Sprite), renderers that can be switched off, mesh filters and colliders. Nothing is drawn.
namespace UnityEngine
{
    public class Material : Object { }
    public class Mesh : Object { }
    public class Sprite : Object { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MeshRenderer : Renderer
    {
        public Material[] sharedMaterials { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
}
