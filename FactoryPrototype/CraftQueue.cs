/*
 * Lists queued hand-crafting jobs as one row per item. Rows are built once for every handcraftable
 * recipe and stay hidden until their item has jobs. Clicking a row cancels jobs for its item
 * through CraftingPanel.Quantity: a normal click cancels one, a right click through PointerAction
 * cancels five, and Shift cancels all. Update reorders, counts and fills the rows from the
 * session's job list every frame.
 */
using System;using System.Collections.Generic;using System.Linq;using UnityEngine;using UnityEngine.UI;using UnityEngine.EventSystems;using TMPro;
namespace FactoryPrototype{
public sealed class CraftQueue:MonoBehaviour{
    private PrototypeController game;private readonly Dictionary<Item,Button> buttons=new Dictionary<Item,Button>();
    private readonly Dictionary<Item,TextMeshProUGUI> counts=new Dictionary<Item,TextMeshProUGUI>();
    private readonly Dictionary<Item,RectTransform> progress=new Dictionary<Item,RectTransform>();
    public static CraftQueue Create(HudWidgets ui,RectTransform canvas,RectTransform root,PrototypeController game){var panel=root.gameObject.AddComponent<CraftQueue>();panel.game=game;
        foreach(Item item in game.Session.Config.Recipes.Keys.Where(Handcrafting.Allowed)){var button=ui.Row(root,"",()=>panel.Cancel(item,PointerEventData.InputButton.Left),34);button.name="Cancel craft: "+item;
            ItemSymbol.Create(button.transform,item,new Vector2(2,-3),new Vector2(22,22));
            var count=button.GetComponentInChildren<TextMeshProUGUI>();count.fontSize=11;count.alignment=TextAlignmentOptions.Right;count.rectTransform.anchorMin=Vector2.zero;count.rectTransform.anchorMax=Vector2.one;count.rectTransform.offsetMin=new Vector2(22,2);count.rectTransform.offsetMax=new Vector2(-2,-2);
            button.gameObject.AddComponent<PointerAction>().Click=e=>{if(e.button==PointerEventData.InputButton.Right)panel.Cancel(item,e.button);};
            button.gameObject.AddComponent<HudHint>().ItemPopup(ui,canvas,game,item,false,()=>string.Format("{0} queued execution(s)\nCancel: one / right five / Shift all",game.Session.Crafting.Jobs.Count(j=>j.Output==item)));
            // The progress bar starts zero wide and 2 tall at the row's bottom-left corner, and
            // Update sets its width.
            var bar=ui.Box(button.transform,"Progress",Vector2.zero,Vector2.zero,Vector2.zero,new Vector2(0,2),WorldView.Cyan);bar.GetComponent<Image>().raycastTarget=false;
            panel.buttons.Add(item,button);panel.counts.Add(item,count);panel.progress.Add(item,bar);button.gameObject.SetActive(false);}
        return panel;}
    /// <summary>
    /// Ignored under the same locks as the other HUD actions. The crafting system's message is
    /// copied to the session afterwards.
    /// </summary>
    private void Cancel(Item item,PointerEventData.InputButton mouse){var session=game.Session;if(game.InputLocked||session.Paused||game.Hud.ModalOpen||session.Expedition!=null)return;session.Crafting.Cancel(item,CraftingPanel.Quantity(mouse));session.Message=session.Crafting.Message;}
    private void Update(){var session=game.Session;
        // One actively crafted item moves to the top. Other queued classes retain relative order.
        var ordered=session.Crafting.Jobs.Select(j=>j.Output).Distinct().ToArray();
        foreach(var pair in buttons){
            // Queued rows take sibling positions 0 to k-1 in job order, which leaves the hidden
            // rows after them.
            bool queued=ordered.Contains(pair.Key);pair.Value.gameObject.SetActive(queued);if(!queued)continue;int sort=Array.IndexOf(ordered,pair.Key);if(pair.Value.transform.GetSiblingIndex()!=sort)pair.Value.transform.SetSiblingIndex(sort);
            pair.Value.interactable=!game.InputLocked&&!session.Paused&&!game.Hud.ModalOpen;counts[pair.Key].text=HudWidgets.CompactCount(session.Crafting.Jobs.Count(j=>j.Output==pair.Key));
            // Jobs[0] always exists here, because a queued row means the job list is not empty.
            // Only the row matching the first job shows progress: 1.5 of 3 seconds fills half the
            // row width.
            var job=session.Crafting.Jobs[0];float amount=job.Output==pair.Key?job.Progress/job.Current.Seconds:0;progress[pair.Key].sizeDelta=new Vector2(((RectTransform)pair.Value.transform).rect.width*amount,2);
        }
    }
}
}
