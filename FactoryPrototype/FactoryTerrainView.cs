/*
 * Covers the factory ground that exploration has not revealed, one dark square per hidden tile in
 * view, so hidden ground reads as hidden and revealed ground shows the camera's background. While
 * an expedition is visible it only opens and closes an empty pass.
 */
using UnityEngine;
namespace FactoryPrototype
{
    public sealed class FactoryTerrainView : GeometryView
    {
        public void Draw(GameSession session, Camera cam)
        {
            // The viewport corners are projected at depth 10 to get the visible world rectangle.
            Begin(); Vector3 min = cam.ViewportToWorldPoint(new Vector3(0,0,10)), max = cam.ViewportToWorldPoint(new Vector3(1,1,10));
            if (session.VisibleExpedition == null)
                for (int x=Mathf.FloorToInt(min.x);x<Mathf.CeilToInt(max.x);x++) for (int y=Mathf.FloorToInt(min.y);y<Mathf.CeilToInt(max.y);y++)
                    // Slightly oversized squares overlap so no seams show between them.
                    if (!session.Factory.Exploration.Contains(new Vector2Int(x,y))) Rect(x,y,1.01f,1.01f,new Color(.025f,.03f,.045f));
            End();
        }
    }
}
