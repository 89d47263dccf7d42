/*
 * One numbered building shortcut slot. It has a button that selects its building, a count of that
 * building in the global inventory, a small pencil button that starts HUD assignment mode, and a
 * drop target for buildings dragged from inventory. Create wires the widgets and calls Assign,
 * which both editing paths end in. Update polls game state every frame for the count, the
 * interactivity and the ochre assignment outline.
 */
using System.Linq;using UnityEngine;using UnityEngine.UI;using UnityEngine.EventSystems;using TMPro;namespace FactoryPrototype{
public sealed class BuildingShortcut:MonoBehaviour,IDropHandler{
    private PrototypeController game;private HudWidgets ui;private RectTransform canvas;
    private Button activate;private TextMeshProUGUI count;private ItemSymbol icon;private HudHint hint;private Outline editing;
    public Item Item{get;private set;} public int Index{get;private set;}    public static BuildingShortcut Create(HudWidgets ui,RectTransform canvas,Transform parent,PrototypeController game,int index,Item initial){
        // Only the first eight slots get a number label (1 to 8). The button's own text is
        // stretched over the whole button to show the count in the bottom-right corner.
        var root=ui.Box(parent,"Shortcut "+(index+1),Vector2.up,Vector2.up,Vector2.zero,new Vector2(43,42),Color.clear);var panel=root.gameObject.AddComponent<BuildingShortcut>();panel.game=game;panel.ui=ui;panel.canvas=canvas;panel.Index=index;panel.activate=ui.Button(root,"",Vector2.up,new Vector2(43,42),panel.Activate,false);panel.activate.name="Activate shortcut "+(index+1);panel.icon=ItemSymbol.Create(panel.activate.transform,Item.None,new Vector2(8,-3),new Vector2(27,27));panel.count=panel.activate.GetComponentInChildren<TextMeshProUGUI>();panel.count.fontSize=11;panel.count.alignment=TextAlignmentOptions.BottomRight;panel.count.rectTransform.anchorMin=Vector2.zero;panel.count.rectTransform.anchorMax=Vector2.one;panel.count.rectTransform.offsetMin=new Vector2(2,2);panel.count.rectTransform.offsetMax=new Vector2(-3,-2);if(index<8)ui.Label(panel.activate.transform,(index+1).ToString(),10,new Vector2(2,-2),new Vector2(10,14),HudWidgets.Muted);
        var edit=ui.IconButton(root,"Edit shortcut "+(index+1),"",new Vector2(29,2),()=>game.Hud.BeginShortcutAssignment(index),16); edit.name="Edit shortcut "+(index+1);
        // The production UI language uses one iconographic pencil, never
        // text labels such as "Edit" inside sibling controls.
        var symbol=new GameObject("Edit symbol",typeof(RectTransform),typeof(ActionSymbol));symbol.transform.SetParent(edit.transform,false);var rt=(RectTransform)symbol.transform;rt.anchorMin=Vector2.zero;rt.anchorMax=Vector2.one;rt.offsetMin=new Vector2(2,2);rt.offsetMax=new Vector2(-2,-2);symbol.GetComponent<ActionSymbol>().Edit=true;symbol.GetComponent<ActionSymbol>().raycastTarget=false;var editLabel=edit.GetComponentInChildren<TextMeshProUGUI>();editLabel.rectTransform.offsetMin=Vector2.zero;editLabel.rectTransform.offsetMax=Vector2.zero;editLabel.alignment=TextAlignmentOptions.Center;editLabel.fontSize=12;edit.gameObject.AddComponent<HudHint>().Initialize(ui,canvas,"Edit shortcut "+(index+1),"Choose a building from inventory, or drag one onto this slot.");
        // The Outline effect is the assignment highlight. Update turns it on only while the HUD's
        // assignment index equals this slot's index.
        panel.editing=panel.activate.gameObject.AddComponent<Outline>();panel.editing.effectColor=WorldView.Ochre;panel.editing.effectDistance=new Vector2(2,-2);panel.Assign(initial);return panel;}
    /// <summary>
    /// Items that are neither None nor buildings are ignored and leave the slot unchanged. Destroy
    /// only takes effect at the end of the frame, so the old hint is disabled first. A new hint
    /// then describes either the empty slot or the item.
    /// </summary>
    public void Assign(Item item){if(item!=Item.None&&!Catalog.IsBuilding(item))return;Item=item;icon.Item=item;icon.SetVerticesDirty();if(hint){hint.enabled=false;Destroy(hint);}hint=activate.gameObject.AddComponent<HudHint>();if(item==Item.None)hint.Initialize(ui,canvas,"Empty shortcut "+(Index+1),"Use the separate edit control or drag a building here.");else hint.ItemPopup(ui,canvas,game,item,false,null,null);}
    /// <summary>
    /// Does nothing while input is locked, the game is paused, an expedition is running, a modal or
    /// an assignment is open, or the slot is empty.
    /// </summary>
    public void Activate(){if(game.InputLocked||game.Session.Paused||game.Session.Expedition!=null||game.Hud.ModalOpen||game.Hud.AssigningShortcut||Item==Item.None)return;game.Choose(Item);}
    /// <summary>
    /// Empty slots show + instead of a count.
    /// </summary>
    private void Update(){count.text=Item==Item.None?"+":HudWidgets.CompactCount(game.Session.Factory.Global[Item]);activate.interactable=!game.InputLocked&&!game.Session.Paused&&!game.Hud.ModalOpen;editing.enabled=game.Hud.AssignmentIndex==Index;}
    /// <summary>
    /// Only accepts a drag from an InventorySlots that is still dragging a building. A successful
    /// drop also ends any assignment started by the edit button.
    /// </summary>
    public void OnDrop(PointerEventData e){if(game.InputLocked||game.Session.Paused||game.Hud.ModalOpen||game.Session.Expedition!=null)return;var slot=e.pointerDrag?e.pointerDrag.GetComponent<InventorySlots>():null;if(!slot||!slot.Dragging||!Catalog.IsBuilding(slot.Item))return;Assign(slot.Item);game.Hud.CancelShortcutAssignment();game.Session.Message="Shortcut "+(Index+1)+": "+Catalog.Name(slot.Item);}
}}
