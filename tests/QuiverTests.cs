using System;
using System.Linq;
using EquipmentAndQuickSlots;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace BelvoTec.Tests;

[Collection("Game")]
public class QuiverTests(ITestOutputHelper o)
{
    [Fact]
    public void Probe()
    {
        Player p = Game.Player;
        foreach (var t in Quivers.Tiers)
        {
            var pre = ObjectDB.instance.GetItemPrefab(t.Prefab);
            var r = ObjectDB.instance.m_recipes.Find(x => x.m_item && x.m_item.gameObject == pre);
            o.WriteLine($"{t.Prefab} {(bool)pre} {r?.m_craftingStation?.name} {r?.m_minStationLevel} {string.Join(",", r?.m_resources.Select(x => x.m_resItem?.name + x.m_amount) ?? new string[0])}");
        }
        o.WriteLine("slots " + string.Join(",", Slots.All.Select(s => s.ID + ":" + s.IsActive)));
        var q = Game.Give("PotatoQuiver_meadows");
        var a = Game.Give("ArrowWood"); 
        o.WriteLine($"drop {q.m_dropPrefab?.name} active {Quivers.Slots.Active}");
        p.UseItem(null, q, true);
        o.WriteLine($"queue {p.m_actionQueue.Count}");
        Host.Run(1.2f);
        o.WriteLine($"pos {q.m_gridPos.x},{q.m_gridPos.y} worn {Quivers.Worn()?.Key}");
        o.WriteLine("slots " + string.Join(",", Slots.All.Select(s => s.ID + ":" + s.IsActive + ":" + s.LabelText + ":" + s.Position)));
        o.WriteLine("width " + EquipmentPanel.ExtraUtilityColumnWidth + " rows " + EquipmentPanel.ActiveCustomSlots.Length);
        foreach (var t in p.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("potato_quiver"))) o.WriteLine(" view " + t.name + " under " + t.parent.name + " children " + t.childCount + " " + t.localScale);
        o.WriteLine(Game.Log.ToString());
    }
}
