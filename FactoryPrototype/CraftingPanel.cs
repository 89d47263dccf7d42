/*
 * Builds a clickable recipe list for every handcraftable recipe, with each row showing the item,
 * its output count and its craft time. Clicks queue crafts through the session's crafting system,
 * and a search string hides rows by name. A throttled refresh keeps each row's enabled state and
 * its not-ready marker in step with the inventory.
 */
using System;using System.Collections.Generic;using UnityEngine;using UnityEngine.UI;using UnityEngine.EventSystems;using TMPro;
namespace FactoryPrototype{
public sealed class CraftingPanel:MonoBehaviour{
    private PrototypeController game;private readonly Dictionary<Item,Button> buttons=new Dictionary<Item,Button>();
    private readonly Dictionary<Item,TextMeshProUGUI> labels=new Dictionary<Item,TextMeshProUGUI>();
    private float nextRefresh;private string search="";
    public static CraftingPanel Create(Transform parent,PrototypeController game,HudWidgets ui,RectTransform canvas){var panel=parent.gameObject.AddComponent<CraftingPanel>();panel.game=game;
        foreach(var recipe in game.Session.Config.Recipes.Values){ if(!Handcrafting.Allowed(recipe.Output))continue; var button=ui.Row(parent,"",()=>panel.Craft(recipe.Output,PointerEventData.InputButton.Left),54);button.name="Craft: "+recipe.Output;
            ItemSymbol.Create(button.transform,recipe.Output,new Vector2(4,-5),new Vector2(34,34));var label=button.GetComponentInChildren<TextMeshProUGUI>();label.fontSize=14;label.rectTransform.anchorMin=Vector2.zero;label.rectTransform.anchorMax=Vector2.one;label.rectTransform.offsetMin=new Vector2(43,3);label.rectTransform.offsetMax=new Vector2(-3,-3);
            // Right clicks arrive through PointerAction, while the row's own callback handles the
            // left click.
            button.gameObject.AddComponent<PointerAction>().Click=e=>{if(e.button==PointerEventData.InputButton.Right)panel.Craft(recipe.Output,e.button);};
            button.gameObject.AddComponent<HudHint>().ItemPopup(ui,canvas,game,recipe.Output,true,()=>{string reason;return game.Session.Crafting.CanQueue(recipe.Output,out reason)?"Ready to craft":reason;});panel.buttons.Add(recipe.Output,button);
            panel.labels.Add(recipe.Output,label);} panel.Refresh();return panel;}
    // Left queues one execution. Right queues five; Shift queues the
    // maximum integer execution count the current inventory permits.
    public static int Quantity(PointerEventData.InputButton mouse){return mouse==PointerEventData.InputButton.Right?5:(PrototypeController.ShiftHeld?int.MaxValue:1);}
    /// <summary>
    /// Refreshes right after queuing so the rows reflect the new inventory without waiting for the
    /// timer.
    /// </summary>
    private void Craft(Item item,PointerEventData.InputButton mouse){if(game.InputLocked||game.Session.Paused||game.Hud.ModalOpen)return;game.Session.Crafting.Queue(item,Quantity(mouse));game.Session.Message=game.Session.Crafting.Message;Refresh();}
    /// <summary>
    /// Case-insensitive substring match, where an empty search matches every recipe. Returns the
    /// number of rows left visible. Refresh never changes visibility, so the filter stays in
    /// effect.
    /// </summary>
    public int Filter(string value){search=value;int n=0;foreach(var pair in buttons){bool visible=Catalog.Name(pair.Key).IndexOf(search,StringComparison.OrdinalIgnoreCase)>=0;pair.Value.gameObject.SetActive(visible);if(visible)n++;}return n;}
    /// <summary>
    /// Uses unscaled time so the list keeps refreshing, at most every 0.15 s, even when the time
    /// scale is zero.
    /// </summary>
    private void Update(){if(Time.unscaledTime>=nextRefresh){nextRefresh=Time.unscaledTime+.15f;Refresh();}}
    /// <summary>
    /// A row is enabled only when CanQueue passes and no lock applies. A recipe that yields 2 in
    /// 0.5 s shows "×2 · 0.5s" under its name, with " · !" added when it can't be queued.
    /// </summary>
    private void Refresh(){foreach(var pair in buttons){var r=game.Session.Config.Recipes[pair.Key];string reason;bool valid=game.Session.Crafting.CanQueue(pair.Key,out reason);bool keyboard=EventSystem.current&&EventSystem.current.currentSelectedGameObject==pair.Value.gameObject;pair.Value.interactable=!game.InputLocked&&!game.Session.Paused&&!game.Hud.ModalOpen&&valid;if(keyboard&&!game.Session.Paused&&!game.Hud.ModalOpen)EventSystem.current.SetSelectedGameObject(pair.Value.gameObject);labels[pair.Key].text=string.Format("{0}\n×{1} · {2:0.###}s",Catalog.Name(pair.Key),r.Count,r.Seconds)+(valid?"":" · !");}}
}
}
