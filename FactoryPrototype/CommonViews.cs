/*
 * Shared presentation helpers for shapes, focus, tooltips and interface scale. GeometryView keeps
 * one coloured mesh per object: subclasses call Begin, add shapes to its vertex, colour and index
 * lists, then End to upload them. HudFocus shows a focus marker on a selected button only while a
 * static flag says keyboard input was used last, and every instance shares that flag. HudHint
 * tooltips share one static "showing" slot, so opening one closes the last, and buttons also get a
 * screen-reader node. HudScale clamps a preferred percentage, applies it in its scaling override
 * and stores it in PlayerPrefs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Accessibility;
using TMPro;
using System;

namespace FactoryPrototype {
/// <summary>
/// The mesh and material are created per instance in Awake and destroyed in OnDestroy. The 32-bit
/// index format lets a view go past 65,535 vertices.
/// </summary>
public abstract class GeometryView : MonoBehaviour { Mesh mesh; Material material;
 readonly List<Vector3> vertices = new(); readonly List<Color> colors = new(); readonly List<int> triangles = new();
 /// <summary>
 /// Read once in Awake for the renderer's sorting order, so later changes to the value have no
 /// effect.
 /// </summary>
 protected virtual int Order => 0;
 protected virtual void Awake() { mesh = new Mesh { name = GetType().Name, indexFormat = IndexFormat.UInt32 }; gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
  var r = gameObject.AddComponent<MeshRenderer>(); r.sortingOrder = Order; material = new Material(Shader.Find("Sprites/Default")); r.sharedMaterial = material; }
 protected virtual void OnDestroy() { if (mesh) Destroy(mesh); if (material) Destroy(material); }
 /// <summary>
 /// Call this before drawing each frame, or the new shapes pile up on the old ones in the lists.
 /// </summary>
 protected void Begin() { vertices.Clear(); colors.Clear(); triangles.Clear(); }
 protected void End() { mesh.Clear(); mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds(); }
 /// <summary>
 /// Builds a triangle fan from the first point, which fits convex outlines. A quad added at index a
 /// gives triangles (a,a+2,a+1) and (a,a+3,a+2). Fewer than three points add vertices but no
 /// triangles. Colours are stored in linear space.
 /// </summary>
 protected void Polygon(Color color, params Vector2[] points) { int a=vertices.Count; foreach(var p in points){vertices.Add(p);colors.Add(color.linear);} for(int i=1;i<points.Length-1;i++){triangles.Add(a);triangles.Add(a+i+1);triangles.Add(a+i);} }
 protected void Rect(float x,float y,float w,float h,Color c)=>Polygon(c,new Vector2(x,y),new Vector2(x+w,y),new Vector2(x+w,y+h),new Vector2(x,y+h));
 /// <summary>
 /// d is the unit normal of a→b scaled to half the width, so the quad is centred on the segment. If
 /// a equals b, d is zero and the quad has no area.
 /// </summary>
 protected void Line(Vector2 a,Vector2 b,float width,Color c){var d=new Vector2(-(b-a).y,(b-a).x).normalized*width/2; Polygon(c,a+d,b+d,b-d,a-d);}
 /// <summary>
 /// Each side adds its own three vertices, so the default of 12 sides gives 36 vertices.
 /// </summary>
 protected void Disc(Vector2 center,float radius,Color color,int sides=12){for(int i=0;i<sides;i++){float a=i*Mathf.PI*2/sides,b=(i+1)*Mathf.PI*2/sides; Polygon(color,center,center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*radius,center+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*radius);}}
 /// <summary>
 /// Four rectangles go into the lists in this order: a shadow offset by (.08,-.09), a border at 48%
 /// colour, an inset body, and a highlight strip near the top.
 /// </summary>
 protected void Panel(float x,float y,float w,float h,Color color){Rect(x+.08f,y-.09f,w,h,new Color(0,0,0,.5f));Rect(x,y,w,h,color*.48f);Rect(x+.06f,y+.08f,w-.12f,h-.14f,color);Rect(x+.06f,y+h-.10f,w-.12f,.05f,color*1.45f);}
 /// <summary>
 /// All four bars lie inside the given bounds, and they overlap at the corners.
 /// </summary>
 protected void Outline(Vector2 p,Vector2 size,Color c,float width=.05f){Rect(p.x,p.y,size.x,width,c);Rect(p.x,p.y+size.y-width,size.x,width,c);Rect(p.x,p.y,width,size.y,c);Rect(p.x+size.x-width,p.y,width,size.y,c);}
 /// <summary>
 /// Expects a unit direction. The tip is size ahead of the centre and the base corners are
 /// 0.65·size behind and to each side.
 /// </summary>
 protected void Arrow(Vector2 center, Vector2 direction, float size, Color color) { var right=new Vector2(-direction.y,direction.x); Polygon(color,center+direction*size,center-direction*size*.65f+right*size*.65f,center-direction*size*.65f-right*size*.65f); }
}

public sealed class HudFocus:MonoBehaviour,ISelectHandler,IDeselectHandler,IPointerDownHandler,IPointerEnterHandler,IPointerExitHandler { GameObject marker;Selectable button;bool selected,hovered;
 public static void UseKeyboard()=>keyboardFocus=true; static bool keyboardFocus;
 /// <summary>
 /// Needs a Selectable on the same object. The marker stretches to the button's rect and does not
 /// take raycasts, so clicks still reach the button.
 /// </summary>
 void Awake(){button=GetComponent<Selectable>();marker=new GameObject("Keyboard focus",typeof(RectTransform),typeof(ActionSymbol));marker.transform.SetParent(transform,false);var r=(RectTransform)marker.transform;r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=r.offsetMax=Vector2.zero;var symbol=marker.GetComponent<ActionSymbol>();symbol.Focus=true;symbol.color=WorldView.Cyan;symbol.raycastTarget=false;marker.SetActive(false);}
 public void UseOutline(){var symbol=marker.GetComponent<ActionSymbol>();symbol.FullOutline=true;symbol.SetVerticesDirty();}
 /// <summary>
 /// Moving the marker last makes it draw above the button's other children. LateUpdate decides
 /// whether it is visible.
 /// </summary>
 public void OnSelect(BaseEventData data){selected=true;marker.transform.SetAsLastSibling();}
 public void OnDeselect(BaseEventData data){selected=false;marker.SetActive(false);}
 public void OnPointerDown(PointerEventData data)=>keyboardFocus=false;
 public void OnPointerEnter(PointerEventData data)=>hovered=true;
 public void OnPointerExit(PointerEventData data)=>hovered=false;
 /// <summary>
 /// Navigation keys turn keyboard mode on and a pointer press turns it off. selectedColor is set to
 /// the hover or normal colour, so a clicked button does not keep a selected tint. colors is
 /// written back only when it changes.
 /// </summary>
 void LateUpdate(){var keyboard=Keyboard.current;if(keyboard!=null&&(keyboard.tabKey.wasPressedThisFrame||keyboard.leftArrowKey.wasPressedThisFrame||keyboard.rightArrowKey.wasPressedThisFrame||keyboard.upArrowKey.wasPressedThisFrame||keyboard.downArrowKey.wasPressedThisFrame||keyboard.enterKey.wasPressedThisFrame))keyboardFocus=true;marker.SetActive(selected&&keyboardFocus);var colors=button.colors;var color=!keyboardFocus&&hovered?colors.highlightedColor:colors.normalColor;if(colors.selectedColor!=color){colors.selectedColor=color;button.colors=colors;}}
 /// <summary>
 /// Clears the flags so a button that is enabled again shows no stale marker or hover.
 /// </summary>
 void OnDisable(){selected=hovered=false;if(marker)marker.SetActive(false);}
}

public sealed class HudHint:MonoBehaviour,IPointerEnterHandler,IPointerExitHandler { RectTransform panel,canvas;TextMeshProUGUI label,count;Func<string> text;Func<int> owned;static HudHint showing;bool hovered;AccessibilityHierarchy hierarchy;public AccessibilityNode Node {get;private set;}
 /// <summary>
 /// Item.None means no icon or count column.
 /// </summary>
 public void Initialize(HudWidgets ui,RectTransform root,string name,string hint) { Setup(ui,root,name,()=>name+"\n\n"+hint,Item.None,null); }
 /// <summary>
 /// The text is rebuilt on every Position call, so owned counts stay current. The count defaults to
 /// global stock of the item.
 /// </summary>
 public void ItemPopup(HudWidgets ui,RectTransform root,PrototypeController game,Item item,bool recipe=false,Func<string> extra=null,Func<int> sourceCount=null) { Setup(ui,root,(recipe?"Recipe: ":"Item: ")+Catalog.Name(item),()=>{var text=(recipe?"Recipe":"Item")+"\n\n"+Catalog.Name(item)+"\n\n"+Catalog.Description(item,game.Session.Config);if(Catalog.IsBuilding(item)){var size=game.Session.Config.Size(item);text+=$"\n\nBuild size {size.x} × {size.y}";}if(recipe&&game.Session.Config.Recipes.TryGetValue(item,out var definition)){text+=$"\nOutput ×{definition.Count} · {definition.Seconds:0.###}s\n\nIngredients";foreach(var (requirement,needed) in definition.Ingredients)text+=$"\n{Catalog.Name(requirement)} ×{needed} / {game.Session.Factory.Global[requirement]} owned";}if(extra!=null)text+="\n\n"+extra();return text;},item,sourceCount??(()=>game.Session.Factory.Global[item])); }
 void Setup(HudWidgets ui,RectTransform root,string name,Func<string> content,Item item,Func<int> stock) { canvas=root;text=content;owned=stock;
  // gap moves the label right by 84 units when an icon column is present.
  panel=ui.Box(root,"Tooltip: "+name,Vector2.up,Vector2.up,Vector2.zero,new Vector2(276,100),HudWidgets.Panel);panel.GetComponent<Image>().raycastTarget=false;int gap=item==Item.None?12:84;
  if(item!=Item.None){ItemSymbol.Create(panel,item,new Vector2(12,-32),new Vector2(58,58));count=ui.Label(panel,"",13,new Vector2(-4,-78),new Vector2(78,20));count.alignment=TextAlignmentOptions.BottomRight;}label=ui.Label(panel,"",14,new Vector2(gap,-12),new Vector2(264-gap,80));panel.gameObject.SetActive(false);
  // Screen-reader nodes are only made for buttons, and never on Linux or WebGL players.
  if(!GetComponent<Button>()||Application.platform==RuntimePlatform.LinuxPlayer||Application.platform==RuntimePlatform.WebGLPlayer)return;
  hierarchy=AssistiveSupport.activeHierarchy;
  // Uses the active hierarchy, or creates and installs one if there is none.
  if(hierarchy==null){hierarchy=new AccessibilityHierarchy();AssistiveSupport.activeHierarchy=hierarchy;}
  // The node hint takes the content text once here, while the visible tooltip recomputes it.
  Node=hierarchy.AddNode(name,null);Node.hint=content();Node.role=AccessibilityRole.Button;
  // World corners 0 and 2 are bottom-left and top-right, which gives the frame rectangle.
  Node.frameGetter=()=>{var world=new Vector3[4];((RectTransform)transform).GetWorldCorners(world);return new Rect(world[0].x,world[0].y,world[2].x-world[0].x,world[2].y-world[0].y);};
  // Focus from the screen reader selects this button and switches to keyboard mode, so the
  // HudFocus marker appears.
  Node.focusChanged+=(node,focused)=>{if(focused&&EventSystem.current){HudFocus.UseKeyboard();EventSystem.current.SetSelectedGameObject(gameObject);}};
  // Returns false when the button cannot be clicked.
  Node.invoked+=()=>{var button=GetComponent<Button>();if(!isActiveAndEnabled||!button||!button.interactable)return false;button.onClick.Invoke();return true;};
 }
 public static RectTransform VisiblePanel=>showing&&showing.panel&&showing.panel.gameObject.activeInHierarchy?showing.panel:null;
 public static void Dismiss(){if(showing)showing.Hide();}
 /// <summary>
 /// Show closes any other open tooltip first, because only one is tracked at a time.
 /// </summary>
 void Hide(){hovered=false;if(panel)panel.gameObject.SetActive(false);if(showing==this)showing=null;} void Show(){if(!panel)return;Dismiss();hovered=true;showing=this;panel.gameObject.SetActive(true);Position();} void Position(){
  // Height is the label's preferred height plus 24, with a minimum of 104. The panel sits beside a
  // named "Inventory and crafting" or "Dialog" ancestor, or beside this button if there is none.
  // It goes 10 units right of that edge; on a 1600-wide canvas, a right edge at 1400 gives x=1410,
  // and 1410+276 is more than 1592, so the panel flips 286 units left of the left edge. Clamping
  // keeps it at least 8 units inside the canvas.
  label.text=text();if(count)count.text=owned().ToString();float height=Mathf.Max(104,label.GetPreferredValues(label.text,label.rectTransform.sizeDelta.x,0).y+24);panel.sizeDelta=new Vector2(276,height);label.rectTransform.sizeDelta=new Vector2(label.rectTransform.sizeDelta.x,height-24);var over=(RectTransform)transform;for(var parent=transform.parent;parent;parent=parent.parent)if(parent.name=="Inventory and crafting"||parent.name=="Dialog"){over=(RectTransform)parent;break;}var world=new Vector3[4];over.GetWorldCorners(world);var right=canvas.InverseTransformPoint(world[2]);var top=canvas.InverseTransformPoint(world[1]);float x=right.x-canvas.rect.xMin+10;if(x+276>canvas.rect.width-8)x=top.x-canvas.rect.xMin-286;panel.anchoredPosition=new Vector2(Mathf.Clamp(x,8,canvas.rect.width-284),Mathf.Clamp(top.y-canvas.rect.yMax,-canvas.rect.height+height+8,-8));panel.SetAsLastSibling();
 }
 void OnEnable(){if(Node!=null)Node.isActive=true;}
 /// <summary>
 /// Disabled state is updated every frame. While hovered, the tooltip hides if there is no mouse,
 /// input is locked, hints are suppressed, the game is paused, or the pointer has left the button;
 /// otherwise it is repositioned.
 /// </summary>
 void LateUpdate(){var button=GetComponent<Button>();if(Node!=null)Node.state=button&&button.interactable?AccessibilityState.None:AccessibilityState.Disabled;if(!hovered)return;var mouse=Mouse.current;var game=FindAnyObjectByType<PrototypeController>();if(mouse==null||(game&&(game.InputLocked||game.Hud.SuppressHints||game.Session.Paused))||!RectTransformUtility.RectangleContainsScreenPoint((RectTransform)transform,mouse.position.ReadValue()))Hide();else Position();}
 void OnDisable(){Hide();if(Node!=null)Node.isActive=false;}
 /// <summary>
 /// The panel lives under root, not under this object, so it must be destroyed here.
 /// </summary>
 void OnDestroy(){if(Node!=null)hierarchy.RemoveNode(Node,true);if(panel)Destroy(panel.gameObject);}
 public void OnPointerEnter(PointerEventData e) { Show(); }
 public void OnPointerExit(PointerEventData e) { Hide(); }
}

/// <summary>Persists and previews the interface zoom choice.</summary>
public sealed class HudScale:CanvasScaler {public const string PreferenceKey="FactoryPrototype.UiScalePercent";public const int MinimumPercent=100,MaximumPercent=125;public int PreferredPercent {get;private set;}=MinimumPercent;bool dirty;
 /// <summary>
 /// Actual scale over the automatic factor; at 1920×1080 and a scale factor of 1.5, that is
 /// 1.5/1.2·100 = 125.
 /// </summary>
 public float EffectivePercent=>GetComponent<Canvas>().scaleFactor/AutomaticFactor(GetComponent<Canvas>().renderingDisplaySize)*100.0f;
 /// <summary>
 /// Fits a 1600×900 reference, with a floor of 0.8.
 /// </summary>
 public static float AutomaticFactor(Vector2 size)=>Mathf.Max(.8f,Mathf.Min(size.x/1600,size.y/900));
 /// <summary>
 /// Stored values outside 100–125 fall back to 100. They are read before base.OnEnable, so the
 /// first scale uses them.
 /// </summary>
 protected override void OnEnable(){int value=PlayerPrefs.GetInt(PreferenceKey,MinimumPercent);PreferredPercent=value>=MinimumPercent&&value<=MaximumPercent?value:MinimumPercent;base.OnEnable();}
 /// <summary>
 /// Only a real change marks the value dirty. The scale is applied now but kept only when Save
 /// runs.
 /// </summary>
 public void Preview(int percent){percent=Mathf.Clamp(percent,MinimumPercent,MaximumPercent);if(percent!=PreferredPercent){PreferredPercent=percent;dirty=true;}Handle();Canvas.ForceUpdateCanvases();}
 public void Save(){if(!dirty)return;PlayerPrefs.SetInt(PreferenceKey,PreferredPercent);PlayerPrefs.Save();dirty=false;}
 /// <summary>
 /// Runs in scale-with-screen-size mode. The result is capped by the 1280×720 fit: at 1600×900 and
 /// 125%, the automatic value is 1.0·1.25 = 1.25 and the cap is 1.25, so 1.25. A floor of 0.8
 /// applies.
 /// </summary>
 protected override void HandleScaleWithScreenSize(){var size=GetComponent<Canvas>().renderingDisplaySize;var automatic=AutomaticFactor(size);var physical=Mathf.Min(size.x/1280,size.y/720);SetScaleFactor(Mathf.Max(.8f,Mathf.Min(automatic*PreferredPercent/100,physical)));SetReferencePixelsPerUnit(referencePixelsPerUnit);}
 /// <summary>
 /// Disable, pause and quit all save, so a previewed choice persists; Save does nothing unless the
 /// value is dirty.
 /// </summary>
 protected override void OnDisable(){Save();base.OnDisable();}
 void OnApplicationPause(bool paused){if(paused)Save();} void OnApplicationQuit(){Save();} }
}
