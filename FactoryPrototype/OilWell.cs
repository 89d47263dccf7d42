/*
 * Models an oil well covering the extractor's footprint from its corner cell. Its rate falls
 * linearly from the initial to the minimum value as ActiveSeconds reaches DepletionSeconds, then
 * holds at the minimum.
 */
using System.Collections.Generic;
using UnityEngine;
namespace FactoryPrototype {
public sealed class OilWell{
 public readonly Vector2Int Position;public float ActiveSeconds;private readonly DepositsSettings settings;
 public OilWell(GameplayConfiguration config,Vector2Int position){settings=config.Deposits;Position=position;var size=config.Size(Item.Extractor,0);for(int x=0;x<size.x;x++)for(int y=0;y<size.y;y++)Cells.Add(position+new Vector2Int(x,y));}
 public float InitialRate=>settings.OilWell.InitialRate;
 public float MinimumRate=>settings.OilWell.MinimumRate;
 public float Rate=>Mathf.Lerp(settings.OilWell.InitialRate,settings.OilWell.MinimumRate,Mathf.Clamp01(ActiveSeconds/settings.OilWell.DepletionSeconds));
 public readonly HashSet<Vector2Int> Cells=new();}
}
