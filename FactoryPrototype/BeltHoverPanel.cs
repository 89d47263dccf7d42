/*
 * Shows a hover panel for a belt machine with its name, transport speed and one row per item it
 * holds. The panel hides whenever the machine is missing, is not a belt, or the view is blocked.
 * Refresh is meant to be called repeatedly: it rewrites the text on every call but rebuilds the
 * item rows only when the machine or its contents string changes.
 */
using System;using UnityEngine;using UnityEngine.UI;using TMPro;
namespace FactoryPrototype{
public sealed class BeltHoverPanel{
    private readonly HudWidgets ui;private readonly RectTransform root,rows;private readonly TextMeshProUGUI title,speed;
    private Machine current;private string contents;
    /// <summary>
    /// Anchored to the canvas's top-right corner. Raycasts are off so the panel never catches the
    /// pointer, and VisiblePanel returns null while the panel is hidden.
    /// </summary>
    public RectTransform VisiblePanel{get{return root.gameObject.activeInHierarchy?root:null;}}    public BeltHoverPanel(HudWidgets ui,RectTransform canvas){this.ui=ui;root=ui.Box(canvas,"Belt hover",Vector2.one,Vector2.one,new Vector2(-12,-74),new Vector2(320,140),HudWidgets.Panel);ui.Surface(root);title=ui.Label(root,"Belt",20,new Vector2(14,-12),new Vector2(292,28));speed=ui.Label(root,"",15,new Vector2(14,-48),new Vector2(292,26));rows=ui.Box(root,"Belt contents",Vector2.up,Vector2.up,new Vector2(14,-84),new Vector2(292,0),Color.clear);root.GetComponent<Image>().raycastTarget=false;root.gameObject.SetActive(false);}
    /// <summary>
    /// Height is 96 plus 48 per row, with at least one row reserved for the Empty label, so three
    /// items give 240.
    /// </summary>
    public void Refresh(Machine machine,bool blocked){bool visible=!blocked&&machine!=null&&Catalog.IsBelt(machine.Kind);root.gameObject.SetActive(visible);if(!visible)return;title.text=Catalog.Name(machine.Kind);speed.text=string.Format("Speed {0:0.###} tiles/s",machine.Config.Logistics.Transport.TilesPerSecond);string next=machine.Output.ToString();if(current==machine&&contents==next)return;current=machine;contents=next;HudWidgets.Clear(rows);int y=0;foreach(Item item in Enum.GetValues(typeof(Item))){int count=machine.Output[item];if(count==0)continue;var tile=ui.Box(rows,"Read-only item: "+item,Vector2.up,Vector2.up,new Vector2(0,-y*48),new Vector2(42,42),new Color(.035f,.05f,.06f));ui.Surface(tile);ui.ItemIcon(tile,item,new Vector2(4,-4),new Vector2(34,34));tile.GetComponent<Image>().raycastTarget=false;ui.Label(rows,Catalog.Name(item),14,new Vector2(54,-y*48-6),new Vector2(186,30));ui.Label(rows,count.ToString(),15,new Vector2(242,-y*48-6),new Vector2(48,30)).alignment=TextAlignmentOptions.MidlineRight;y++;}if(y==0)ui.Label(rows,"Empty",14,Vector2.zero,new Vector2(292,28),HudWidgets.Muted);root.sizeDelta=new Vector2(320,96+Mathf.Max(1,y)*48);}
}}
