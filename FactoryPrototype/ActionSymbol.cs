/*
 * Draws small flat icons as UI geometry, with each bool choosing a shape built from boxes and
 * triangles placed in fractions of the pixel-adjusted rect. The flags are checked in a fixed
 * order: Flow, Chevron, Recipe, Focus, Edit, then Dismantle. The first flag that is set wins, and
 * when none is set a fallback pair of shapes is drawn.
 */
using UnityEngine;
using UnityEngine.UI;
namespace FactoryPrototype
{
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ActionSymbol:MaskableGraphic {
    public bool Dismantle,Edit,Focus,Recipe,Chevron,Expanded,Flow,FullOutline;
    protected override void OnPopulateMesh(VertexHelper mesh) {
        mesh.Clear(); Rect r=GetPixelAdjustedRect();
        // Box takes fractions of the rect, so (0,0,1,1) fills it. Each call appends four vertices
        // at the current count and two triangles that share the first corner.
        void Box(float x,float y,float w,float h){int i=mesh.currentVertCount;mesh.AddVert(new Vector3(r.x+x*r.width,r.y+y*r.height),color,Vector2.zero);mesh.AddVert(new Vector3(r.x+(x+w)*r.width,r.y+y*r.height),color,Vector2.zero);mesh.AddVert(new Vector3(r.x+(x+w)*r.width,r.y+(y+h)*r.height),color,Vector2.zero);mesh.AddVert(new Vector3(r.x+x*r.width,r.y+(y+h)*r.height),color,Vector2.zero);mesh.AddTriangle(i,i+1,i+2);mesh.AddTriangle(i,i+2,i+3);}
        // Outline draws a hollow frame from four boxes, each .07 of the rect thick. Flow is a bar
        // plus a triangular arrowhead.
        void Outline(float x,float y,float w,float h){Box(x,y,w,.07f);Box(x,y+h-.07f,w,.07f);Box(x,y,.07f,h);Box(x+w-.07f,y,.07f,h);}        if(Flow){Box(.08f,.42f,.56f,.16f);int i=mesh.currentVertCount;foreach(Vector2 p in new[]{new Vector2(.56f,.2f),new Vector2(.93f,.5f),new Vector2(.56f,.8f)}) mesh.AddVert(new Vector3(r.x+p.x*r.width,r.y+p.y*r.height),color,Vector2.zero);mesh.AddTriangle(i,i+1,i+2);return;}
        // Chevron can use vertex indices 0 to 2 directly because the mesh was just cleared and
        // nothing is added before it. Expanded makes it point down instead of right.
        if(Chevron){foreach(Vector2 p in Expanded?new[]{new Vector2(.15f,.7f),new Vector2(.85f,.7f),new Vector2(.5f,.25f)}:new[]{new Vector2(.3f,.85f),new Vector2(.3f,.15f),new Vector2(.75f,.5f)}) mesh.AddVert(new Vector3(r.x+p.x*r.width,r.y+p.y*r.height),color,Vector2.zero);mesh.AddTriangle(0,1,2);return;} if(Recipe){
        // Eight spokes at 45 degree steps, each a quad from radius .25 to .46 and .16 wide. For
        // i=2, d=(0,1) and n=(-.08,0), which gives a vertical spoke above the centre.
        Outline(.28f,.28f,.44f,.44f); for(int i=0;i<8;i++){float a=i*Mathf.PI/4f;Vector2 d=new Vector2(Mathf.Cos(a),Mathf.Sin(a)),n=new Vector2(-d.y,d.x)*.08f;int b=mesh.currentVertCount;foreach(Vector2 p in new[]{new Vector2(.5f,.5f)+d*.25f+n,new Vector2(.5f,.5f)+d*.46f+n,new Vector2(.5f,.5f)+d*.46f-n,new Vector2(.5f,.5f)+d*.25f-n}) mesh.AddVert(new Vector3(r.x+p.x*r.width,r.y+p.y*r.height),color,Vector2.zero);mesh.AddTriangle(b,b+1,b+2);mesh.AddTriangle(b,b+2,b+3);} return;}
        // FullOutline turns 2 pixels into rect fractions so the border stays 2 pixels wide at any
        // size. Without it, only corner brackets are drawn.
        if(Focus&&FullOutline){float fw=2f/r.width,fh=2f/r.height;Box(0,0,1,fh);Box(0,1-fh,1,fh);Box(0,0,fw,1);Box(1-fw,0,fw,1);return;}else if(Focus){Box(0,0,.18f,.04f);Box(0,0,.035f,.24f);Box(.82f,0,.18f,.04f);Box(.965f,0,.035f,.24f);Box(0,.96f,.18f,.04f);Box(0,.76f,.035f,.24f);Box(.82f,.96f,.18f,.04f);Box(.965f,.76f,.035f,.24f);return;}
        // The five points are filled as a fan from point 0: triangles (0,1,2), (0,2,3) and
        // (0,3,4).
        if(Edit){Vector2[] p={new Vector2(.12f,.1f),new Vector2(.2f,.36f),new Vector2(.73f,.89f),new Vector2(.9f,.72f),new Vector2(.37f,.19f)};foreach(var v in p)mesh.AddVert(new Vector3(r.x+v.x*r.width,r.y+v.y*r.height),color,Vector2.zero);for(int i=1;i<p.Length-1;i++)mesh.AddTriangle(0,i,i+1);return;}
        if(Dismantle){Outline(.25f,.15f,.5f,.55f);Box(.17f,.76f,.66f,.08f);Box(.4f,.86f,.2f,.07f);Box(.4f,.27f,.06f,.3f);Box(.55f,.27f,.06f,.3f);}else{Outline(.17f,.32f,.47f,.52f);Box(.35f,.12f,.51f,.57f);}
    }}
}
