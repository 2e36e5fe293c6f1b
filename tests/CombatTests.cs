using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace BelvoTec.Tests;

[Collection("Game")]
public class CombatTests(ITestOutputHelper output)
{
    [Fact]
    public void ExploreCancel()
    {
        Player p = Game.Player;
        ItemDrop.ItemData axe = Game.Give("AxeIron");
        p.EquipItem(axe);
        Character grey = GameHost.Spawn("Greydwarf_Elite", new Vector3(0, 0, 1.2f)).GetComponent<Character>();
        Animator anim = p.GetComponentInChildren<Animator>();
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Frame();
        Host.SetKey(KeyCode.Mouse0, false);
        for (int i = 0; i < 50; i++)
        {
            if (i == 5) Host.SetKey(KeyCode.Mouse1, true);
            if (i == 10) Host.SetKey(KeyCode.Mouse0, true);
            if (i == 11) Host.SetKey(KeyCode.Mouse0, false);
            if (i == 12) Host.SetKey(KeyCode.Mouse1, false);
            if (i == 13) Host.SetKey(KeyCode.Mouse0, true);
            if (i == 14) Host.SetKey(KeyCode.Mouse0, false);
            Host.Frame();
            var st = anim.GetCurrentAnimatorStateInfo(0);
            output.WriteLine($"{Time.time:0.00} attack {p.InAttack()} t {p.m_currentAttack?.m_time} blocking {p.IsBlocking()} stamina {p.GetStamina()} grey {grey.GetHealth()} anim {st.fullPathHash == Animator.StringToHash("Base Layer.Movement")} trans {anim.IsInTransition(0)} allowed {AttackCancel.AttackAllowedAt}");
        }
    }

    [Fact]
    public void ExploreBow()
    {
        Player p = Game.Player;
        ItemDrop.ItemData bow = Game.Give("Bow");
        ItemDrop.ItemData arrows = Game.Give("ArrowWood");
        arrows.m_stack = 20;
        p.EquipItem(bow);
        bow.m_shared.m_attack.m_triggerTime = 0.1f;
        Host.SetKey(KeyCode.Mouse0, true);
        Host.Run(1.1f);
        Host.SetKey(KeyCode.Mouse0, false);
        Host.Frame();
        output.WriteLine($"{Time.time:0.00} attack {p.InAttack()} draw {p.m_attackDrawTime} arrows {arrows.m_stack}");
        Host.SetKey(KeyCode.Mouse0, true);
        for (int i = 0; i < 30; i++)
        {
            if (i == 5) Host.SetKey(KeyCode.Mouse0, false);
            if (i == 16) Host.SetKey(KeyCode.Mouse1, true);
            Host.Frame();
            output.WriteLine($"{Time.time:0.00} attack {p.InAttack()} t {p.m_currentAttack?.m_time} draw {p.m_attackDrawTime} hold {p.m_attackHold} arrows {arrows.m_stack}");
        }
        Host.SetKey(KeyCode.Mouse1, false);
        bow.m_shared.m_attack.m_triggerTime = 0f;
    }
}
