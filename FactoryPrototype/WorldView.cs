/*
 * Draws the expedition's base layer: a dark backdrop, fog over unseen tiles, shaded rock with node
 * markings, loose items and a motion trail. Outside an expedition it only opens and closes an
 * empty pass. Its static palette and ItemColor are shared by the overlay view.
 */
using UnityEngine;
using TMPro;
namespace FactoryPrototype
{
    public sealed class WorldView : GeometryView
    {
        /// <summary>
        /// These shared colours are also used by WorldIndicators.
        /// </summary>
        public static readonly Color Ground = new Color(.095f,.108f,.115f), Steel = new Color(.30f,.35f,.37f), Dark = new Color(.075f,.09f,.105f), Ochre = new Color(.62f,.44f,.19f), Cyan = new Color(.22f,.85f,.88f), Amber = new Color(1,.49f,.12f), Magenta = new Color(.85f,.24f,.53f);

        public void Draw(GameSession session, Camera cam)
        {
            // The viewport corners are projected at depth 10 to get the visible world rectangle.
            Begin(); Vector3 min = cam.ViewportToWorldPoint(new Vector3(0,0,10)), max = cam.ViewportToWorldPoint(new Vector3(1,1,10));
            if (session.VisibleExpedition != null) { DrawMine(session.VisibleExpedition, min, max); End(); return; }
            End();
        }
        /// <summary>
        /// Plates, gears and ore get their own colours, and every other item falls back to ochre.
        /// </summary>
        public static Color ItemColor(Item i) { return i == Item.Plate ? Cyan : i == Item.Gear ? new Color(.66f,.73f,.75f) : i == Item.Ore ? Steel : Ochre; }
        void DrawMine(Expedition e, Vector3 min, Vector3 max)
        {
            Rect(min.x,min.y,max.x-min.x,max.y-min.y,new Color(.035f,.045f,.055f));
            // The loop is clipped to both the view and the map bounds, with no boundary margin.
            for (int x=Mathf.Max(0,Mathf.FloorToInt(min.x));x<Mathf.Min(e.Width,Mathf.CeilToInt(max.x));x++) for (int y=Mathf.Max(0,Mathf.FloorToInt(min.y));y<Mathf.Min(e.Height,Mathf.CeilToInt(max.y));y++)
            {
                // Slightly oversized fog squares overlap so no seams show between them.
                if (!e.Seen[x,y]) { Rect(x,y,1.01f,1.01f,new Color(.025f,.03f,.045f)); continue; }
                // n is a fixed per-tile value in 0..16/17 that varies the rock shade and the angle
                // of its crack line.
                Terrain t=e.Tiles[x,y]; if (t==Terrain.Empty)continue; float n=(x*53+y*97)%17/17f;
                Color rock=new Color(.25f+n*.1f,.24f+n*.085f,.22f+n*.08f); if(t==Terrain.Boundary)rock=new Color(.1f,.12f,.14f);
                Panel(x+.015f,y+.015f,.97f,.97f,rock); Line(new Vector2(x+.1f,y+.65f),new Vector2(x+.4f+n*.4f,y+.4f),.04f,rock*.4f);
                if(t==Terrain.Salvage){Rect(x+.25f,y+.35f,.22f,.14f,Cyan*.75f);Rect(x+.54f,y+.55f,.18f,.23f,Ochre);}
                if(t==Terrain.IronFind || t==Terrain.OilFind)
                {
                    Panel(x+.2f,y+.2f,.6f,.6f,t==Terrain.IronFind?Cyan:Magenta);
                    Rect(x+.38f,y+.3f,.24f,.4f,Dark);
                }
                if (e.HitFlash>0 && e.LastHit==new Vector2Int(x,y)) Outline(new Vector2(x+.04f,y+.04f),Vector2.one*.92f,Amber,.05f);
            }
            foreach(var item in e.Items){Color col=item.Kind==Terrain.Salvage?Ochre:item.Kind==Terrain.OilFind?Magenta:Cyan;Panel(item.Position.x-.17f,item.Position.y-.14f,.34f,.28f,col);}
            Vector2 p=e.Position;
            // A trail is drawn against the direction of travel once squared speed exceeds 0.2.
            if(e.Velocity.sqrMagnitude>.2f)Line(p,p-e.Velocity.normalized*.6f,.16f,Amber);
        }
    }
}
