// Stand-in for Jotunn's RenderManager: nothing is drawn, so a render request gives a blank sprite of the asked size.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        static RenderManager instance;

        public static RenderManager Instance => instance ??= new RenderManager();

        public Sprite Render(RenderRequest request)
        {
            if (request == null || request.Target == null) return null;
            var texture = new Texture2D(request.Width, request.Height) { name = request.Target.name };
            return Sprite.Create(texture, new Rect(0f, 0f, request.Width, request.Height), new Vector2(0.5f, 0.5f));
        }

        public class RenderRequest
        {
            public RenderRequest(GameObject target) { Target = target; }

            public GameObject Target { get; }
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public Quaternion Rotation { get; set; } = Quaternion.identity;
        }
    }
}
