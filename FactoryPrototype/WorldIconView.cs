/*
 * Shows item icons through a pool of sprite renderers: each frame calls Begin, then Draw per icon,
 * then End. Draw hands out renderers in order, creating one only when all are taken. Sprites are
 * cut from the art texture once and cached.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FactoryPrototype
{
    /// <summary>
    /// Pools sprite renderers for item icons drawn each frame.
    /// </summary>
    public sealed class WorldIconView : MonoBehaviour
    {
        private readonly List<SpriteRenderer> renderers = new List<SpriteRenderer>();
        private readonly Dictionary<ItemArt, Sprite> sprites = new Dictionary<ItemArt, Sprite>();
        /// <summary>
        /// Renderers handed out since Begin, and the index of the next one.
        /// </summary>
        private int used;

        public void Begin()
        {
            used = 0;
        }

        public void Draw(Vector2 center, float size, Item item, Liquid liquid = Liquid.None)
        {
            var art = ItemArt.Get(item, liquid);
            if (art == null) return;
            if (!sprites.TryGetValue(art, out var sprite))
            {
                var source = art.Uv;
                // Uv is normalised, so it is scaled by the texture size to give a pixel rectangle.
                var rect = new Rect(source.x * art.Texture.width, source.y * art.Texture.height,
                                    source.width * art.Texture.width, source.height * art.Texture.height);
                // Pixels-per-unit equals the longer side, so the sprite's longer side spans one
                // unit and size sets its world size.
                sprite = Sprite.Create(art.Texture, rect, Vector2.one * 0.5f, Mathf.Max(rect.width, rect.height),
                                       0, SpriteMeshType.FullRect);
                sprites.Add(art, sprite);
            }
            if (used == renderers.Count)
            {
                var child = new GameObject("Item feedback");
                child.transform.SetParent(transform, false);
                var renderer = child.AddComponent<SpriteRenderer>();
                renderer.sortingOrder = 5;
                renderers.Add(renderer);
            }
            var active = renderers[used++];
            active.sprite = sprite;
            active.enabled = true;
            active.transform.position = new Vector3(center.x, center.y, 0);
            active.transform.localScale = Vector3.one * size;
        }

        public void End()
        {
            // Unused renderers are hidden, not destroyed, for reuse.
            for (int i = used; i < renderers.Count; i++) renderers[i].enabled = false;
        }

        private void OnDisable()
        {
            foreach (var renderer in renderers) if (renderer) renderer.enabled = false;
        }

        private void OnDestroy()
        {
            foreach (var sprite in sprites.Values) if (sprite) Destroy(sprite);
        }
    }
}
