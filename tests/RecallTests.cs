using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace BelvoTec.Tests;

[Collection("Game")]
public class RecallTests(ITestOutputHelper output)
{
    [Fact]
    public void Explore()
    {
        Player p = Game.Player;
        ItemDrop.ItemData axe = Game.Give("potato_kraken_axe");
        output.WriteLine($"axe at {axe.m_gridPos} skill {axe.m_shared.m_skillType} drop {axe.m_dropPrefab?.name}");
        p.EquipItem(axe);
        GameObject wall = new("wall"); wall.transform.position = new Vector3(0, 1, 8); wall.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f); GameObject grey = null;
        Host.SetKey(KeyCode.Mouse2, true);
        Host.Frame();
        Host.SetKey(KeyCode.Mouse2, false);
        for (int i = 0; i < 40; i++)
        {
            Host.Frame();
            var proj = Object.FindObjectsOfType<Projectile>();
            output.WriteLine($"{Time.time:0.00} attack {p.InAttack()} right {p.RightItem?.m_shared.m_name} proj {proj.Length} {string.Join(",", proj.Select(x => x.transform.position.ToString()))} stamina {p.GetStamina()} drops {Object.FindObjectsOfType<ItemDrop>().Length} pins {Minimap.instance.m_pins.Count} grey {grey?.GetComponent<Character>()?.GetHealth()}");
        }
        output.WriteLine(string.Join(";", Object.FindObjectsOfType<LineRenderer>().Select(l => l.name + " " + l.transform.parent?.name + " " + l.startColor)));
        output.WriteLine(string.Join(";", Minimap.instance.m_pins.Select(x => x.m_name + " " + x.m_pos)));
        p.GetSkills().SetSkillLevel(Skills.SkillType.Axes, 40);
        Host.SetKey(KeyCode.Mouse2, true);
        Host.Frame();
        Host.SetKey(KeyCode.Mouse2, false);
        for (int i = 0; i < 60; i++)
        {
            Host.Frame();
            output.WriteLine($"{Time.time:0.00} attack {p.InAttack()} right {p.RightItem?.m_shared.m_name} stamina {p.GetStamina()} drops {Object.FindObjectsOfType<ItemDrop>().Length} pins {Minimap.instance.m_pins.Count} inv {string.Join(",", p.GetInventory().GetAllItems().Select(x => x.m_shared.m_name + x.m_gridPos))}");
        }
        output.WriteLine(string.Join(";", p.m_customData.Select(kv => kv.Key + "=" + kv.Value)));
    }
}
