/*
 * Draws a single icon for an item or a liquid as a UI image. The icon is looked up from the
 * current item and liquid pair and drawn as one textured quad. Changing either property looks up
 * the art again and marks the graphic for a rebuild. Create places a new symbol at a
 * top-left-relative position inside a parent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace FactoryPrototype
{
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class ItemSymbol : RawImage
    {
        /// <summary>
        /// Art is cached here by RefreshArt, and OnPopulateMesh reads it; when it is null, no
        /// geometry is drawn.
        /// </summary>
        Item item;
        Liquid liquid;
        ItemArt art;

        public Item Item
        {
            get { return item; }
            // The setter skips equal values, so reassigning the same item neither repeats the
            // lookup nor rebuilds the mesh.
            set { if (item != value) { item = value; RefreshArt(); } }
        }

        public Liquid Liquid
        {
            get { return liquid; }
            set { if (liquid != value) { liquid = value; RefreshArt(); } }
        }

        /// <summary>
        /// The art is looked up from both fields together, so the result always reflects the latest
        /// item and liquid pair.
        /// </summary>
        void RefreshArt()
        {
            art = ItemArt.Get(item, liquid);
            texture = art != null ? art.Texture : null;
            // With no art, the UV rect falls back to the whole texture, (0,0)-(1,1).
            uvRect = art != null ? art.Uv : new Rect(0f, 0f, 1f, 1f);
            // Marks both layout and mesh dirty, so the next canvas update rebuilds the quad.
            SetAllDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();

            // The mesh was cleared above, so with no art the symbol renders nothing.
            if (art == null)
                return;

            // Each vertex takes the corresponding corner of art.Uv, so the art is drawn inside the
            // rect returned by art.Fit for the pixel-adjusted rect.
            var bounds = art.Fit(GetPixelAdjustedRect());
            var sourceUv = art.Uv;
            mesh.AddVert(new Vector3(bounds.xMin, bounds.yMin), color, new Vector2(sourceUv.xMin, sourceUv.yMin));
            mesh.AddVert(new Vector3(bounds.xMin, bounds.yMax), color, new Vector2(sourceUv.xMin, sourceUv.yMax));
            mesh.AddVert(new Vector3(bounds.xMax, bounds.yMax), color, new Vector2(sourceUv.xMax, sourceUv.yMax));
            mesh.AddVert(new Vector3(bounds.xMax, bounds.yMin), color, new Vector2(sourceUv.xMax, sourceUv.yMin));
            // The vertices run bottom-left, top-left, top-right, bottom-right, so triangles 0-1-2
            // and 2-3-0 together cover the quad.
            mesh.AddTriangle(0, 1, 2);
            mesh.AddTriangle(2, 3, 0);
        }

        public static ItemSymbol Create(Transform parent, Item item, Vector2 position, Vector2 size, Liquid liquid = Liquid.None)
        {
            var symbolObject = new GameObject("Item symbol: " + item, typeof(RectTransform), typeof(ItemSymbol));
            symbolObject.transform.SetParent(parent, false);
            var rect = (RectTransform)symbolObject.transform;
            // Vector2.up sets anchors and pivot to the parent's top-left, so a position such as
            // (8,-7) is measured down and right from that corner.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
            rect.anchoredPosition = position; rect.sizeDelta = size;
            var symbol = symbolObject.GetComponent<ItemSymbol>();
            symbol.Item = item;
            symbol.Liquid = liquid;
            // Raycasts are turned off so the icon never takes clicks meant for the widgets beneath
            // it.
            symbol.raycastTarget = false;
            return symbol;
        }
    }
}
