using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace BelvoTec.Tests;

[Collection("Game")]
public class WeaponTests(ITestOutputHelper o)
{
    [Fact]
    public void Probe()
    {
        Player p = Game.Player;
        var item = Game.Give("potato_kraken_axe");
        p.EquipItem(item);
        Host.Frame();
        o.WriteLine($"right {p.m_rightItem?.m_shared.m_name} vis {p.m_visEquipment.m_rightItemInstance}");
        foreach (var t in p.m_visEquipment.m_rightItemInstance.GetComponentsInChildren<Transform>(true)) o.WriteLine(" " + t.name + " " + string.Join(",", t.GetComponents<Component>().Select(c => c.GetType().Name)));
        Host.SetKey(KeyCode.Mouse2, true); Host.Frame(); Host.SetKey(KeyCode.Mouse2, false);
        o.WriteLine($"attack {p.m_currentAttack?.m_attackAnimation} stamina {p.GetStamina()} speed {p.GetComponent<ZSyncAnimation>().GetSpeed()}");
        for (int i = 0; i < 30; i++) { Host.Frame(); var pr = GameObject.FindObjectsOfType<Projectile>(); if (pr.Length > 0) { o.WriteLine($"frame {i} proj {pr[0].name} vel {pr[0].m_vel.magnitude} g {pr[0].m_gravity}"); break; } }
        o.WriteLine($"inv {p.GetInventory().NrOfItems()} right {p.m_rightItem?.m_shared.m_name}");
        Host.Run(5f);
        o.WriteLine($"after inv {p.GetInventory().NrOfItems()} right {p.m_rightItem?.m_shared.m_name} custom {string.Join(";", p.m_customData.Keys)}");
        o.WriteLine(Game.Log.ToString());
    }
}
