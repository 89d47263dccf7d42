/*
 * Draws the expedition HUD's small flat icons as UI geometry: a bolt for drill power, a canister
 * for fuel, a diamond for iron and a drop for oil, each filled as triangle fans placed in fractions
 * of the pixel-adjusted rect. Create places a new symbol at a top-left-relative position inside a
 * parent.
 */
using UnityEngine;
using UnityEngine.UI;
namespace FactoryPrototype
{
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ExpeditionSymbol:MaskableGraphic {
    public enum Kind { Power, Fuel, Iron, Oil }
    Kind kind;
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear(); Rect r=GetPixelAdjustedRect();
        // Fan takes fractions of the rect, so (1,1) is the top-right corner, and fills the points
        // as a fan from the first, which fits convex outlines.
        void Fan(params Vector2[] p){int i=mesh.currentVertCount;foreach(var v in p)mesh.AddVert(new Vector3(r.x+v.x*r.width,r.y+v.y*r.height),color,Vector2.zero);for(int j=1;j<p.Length-1;j++)mesh.AddTriangle(i,i+j,i+j+1);}
        // The bolt is two triangles that overlap across the middle; the canister a body and a cap.
        if(kind==Kind.Power){Fan(new(.6f,.95f),new(.2f,.42f),new(.55f,.42f));Fan(new(.45f,.58f),new(.8f,.58f),new(.4f,.05f));}
        else if(kind==Kind.Fuel){Fan(new(.22f,.08f),new(.78f,.08f),new(.78f,.74f),new(.22f,.74f));Fan(new(.36f,.8f),new(.64f,.8f),new(.64f,.93f),new(.36f,.93f));}
        else if(kind==Kind.Iron)Fan(new(.5f,.08f),new(.9f,.5f),new(.5f,.92f),new(.1f,.5f));
        else Fan(new(.5f,.94f),new(.22f,.44f),new(.3f,.18f),new(.5f,.08f),new(.7f,.18f),new(.78f,.44f));
    }
    public static ExpeditionSymbol Create(Transform parent, Kind kind, Vector2 position, Vector2 size) {
        var symbolObject = new GameObject("Expedition symbol: " + kind, typeof(RectTransform), typeof(ExpeditionSymbol));
        symbolObject.transform.SetParent(parent, false);
        var rect = (RectTransform)symbolObject.transform;
        // Anchors and pivot at the parent's top-left, as ItemSymbol.Create places its icon.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
        rect.anchoredPosition = position; rect.sizeDelta = size;
        var symbol = symbolObject.GetComponent<ExpeditionSymbol>();
        symbol.kind = kind;
        symbol.raycastTarget = false;
        return symbol;
    }
}
}
