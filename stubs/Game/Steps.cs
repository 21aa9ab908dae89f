// Stand-in for the host: the script steps (stubs/Script.cs) that act in the shared world. A player strikes, picks up,
// is given, drops and equips items and tames creatures through the game's own paths; the server moves the world's clock on.
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ALIVE.Stubs
{
    public static class WorldSteps
    {
        [ModuleInitializer]
        internal static void Add()
        {
            Script.Steps["hit"] = Hit;
            Script.Steps["pickup"] = Pickup;
            Script.Steps["give"] = Give;
            Script.Steps["drop"] = Drop;
            Script.Steps["equip"] = Equip;
            Script.Steps["skiptime"] = SkipTime;
            Script.Steps["tame"] = Tame;
        }

        // hit NAME [TIMES]: strikes the nearest creature or object NAME with what the player holds, a blow a frame,
        // until TIMES blows are struck or it is gone.
        private static bool Hit(string text, StepRun run)
        {
            var player = Me();
            var (name, times) = NameAndCount(text, 1);
            int struck = run.State is int n ? n : 0;
            Component target = (Component)Alive(Script.Nearest<Character>(name)) ?? Script.Nearest<WearNTear>(name);
            if (target == null)
            {
                run.Why = "there is no " + name + " near the player";
                return struck > 0;
            }
            if (!InReach(player, target, name, run)) return false;
            var weapon = player.GetCurrentWeapon();
            var character = target as Character;
            if (!player.StartAttack(character, false) || weapon == null)
                throw new ScriptException("the player does not attack (nothing in hand, or the game stops it)");
            var hit = new HitData
            {
                m_damage = weapon.m_shared.m_damages,
                m_toolTier = weapon.m_shared.m_toolTier,
                m_skill = weapon.m_shared.m_skillType,
                m_attacker = player.GetZDOID(),
                m_hitType = HitData.HitType.PlayerHit,
                m_point = target.transform.position,
                m_dir = (target.transform.position - player.transform.position).normalized,
                m_dodgeable = true,
                m_blockable = true,
            };
            var view = target.GetComponent<ZNetView>();
            Debug.Log("[script] " + player.GetPlayerName() + " strikes " + Utils.GetPrefabName(target.gameObject) + " " + view?.GetZDO()?.m_uid
                + " with " + Localization.instance.Localize(weapon.m_shared.m_name) + " for " + hit.GetTotalDamage().ToString(CultureInfo.InvariantCulture));
            if (character != null) character.Damage(hit);
            else view?.InvokeRPC("RPC_Damage", hit);
            run.State = ++struck;
            return struck >= times;
        }

        // Within a person's reach along the ground (the player then faces it), else the step waits.
        private static bool InReach(Player player, Component target, string name, StepRun run)
        {
            var to = target.transform.position - player.transform.position;
            to.y = 0f;
            if (to.magnitude > Person.Reach)
            {
                run.Why = "the nearest " + name + " is " + to.magnitude.ToString("0", CultureInfo.InvariantCulture) + " m away";
                return false;
            }
            if (to.sqrMagnitude > 0f) player.transform.rotation = Quaternion.LookRotation(to);
            return true;
        }

        private static Character Alive(Character c) => c != null && !c.IsDead() ? c : null;

        // pickup NAME: the nearest item NAME into the inventory, or the nearest pickable NAME picked.
        private static bool Pickup(string text, StepRun run)
        {
            var player = Me();
            var item = Script.Nearest<ItemDrop>(text);
            if (item != null && !InReach(player, item, text, run)) return false;
            if (item != null)
            {
                string what = item.m_itemData.m_stack + " " + Utils.GetPrefabName(item.gameObject) + " " + item.GetNView()?.GetZDO()?.m_uid;
                if (!player.Pickup(item.gameObject))
                {
                    // The first try may only take the item's object; the next frame's picks it up.
                    if (run.State != null) throw new ScriptException("the player cannot pick up " + what);
                    run.State = what;
                    return false;
                }
                Debug.Log("[script] " + player.GetPlayerName() + " picks up " + what);
                return true;
            }
            var pickable = Script.Nearest<Pickable>(text);
            if (pickable == null)
            {
                run.Why = "there is no " + text + " near the player";
                return false;
            }
            pickable.GetComponent<ZNetView>()?.InvokeRPC("RPC_Pick", 0);
            Debug.Log("[script] " + player.GetPlayerName() + " picks " + Utils.GetPrefabName(pickable.gameObject));
            return true;
        }

        // give ITEM N: the items into the player's inventory.
        private static bool Give(string text, StepRun run)
        {
            var player = Me();
            var (name, count) = NameAndCount(text, 1);
            var prefab = ObjectDB.instance?.m_items.FirstOrDefault(p => p != null && Names(p.GetComponent<ItemDrop>()?.m_itemData, p).Contains(name, StringComparer.OrdinalIgnoreCase))
                ?? throw new ScriptException("the game has no item " + name);
            if (!player.GetInventory().AddItem(prefab, count)) throw new ScriptException("there is no room for " + count + " " + prefab.name);
            Debug.Log("[script] " + player.GetPlayerName() + " is given " + count + " " + prefab.name);
            return true;
        }

        // drop ITEM [N]: N (else the whole stack) out of the inventory onto the ground before the player.
        private static bool Drop(string text, StepRun run)
        {
            var player = Me();
            var (name, count) = NameAndCount(text, 0);
            var inventory = player.GetInventory();
            var item = Carried(player, name);
            if (count <= 0) count = item.m_stack;
            int held = inventory.CountItems(item.m_shared.m_name);
            if (count > held) throw new ScriptException("the player has only " + held + " " + name);
            if (item.m_equipped && count >= held) player.UnequipItem(item);
            if (item.m_dropPrefab == null) throw new ScriptException(name + " has no object to drop");
            inventory.RemoveItem(item.m_shared.m_name, count);
            var at = player.transform.position + player.transform.forward + Vector3.up * 0.5f;
            var made = UnityEngine.Object.Instantiate(item.m_dropPrefab, at, Quaternion.identity).GetComponent<ItemDrop>();
            made.m_itemData = item.Clone();
            made.m_itemData.m_stack = count;
            made.m_itemData.m_equipped = false;
            var zdo = made.GetNView()?.GetZDO();
            if (zdo != null) ItemDrop.SaveToZDO(made.m_itemData, zdo);
            Debug.Log("[script] " + player.GetPlayerName() + " drops " + count + " " + item.m_dropPrefab.name + " " + zdo?.m_uid);
            return true;
        }

        // equip ITEM: a carried item into the hand (or onto the body).
        private static bool Equip(string text, StepRun run)
        {
            var player = Me();
            var item = Carried(player, text);
            if (!player.IsItemEquiped(item) && !player.EquipItem(item)) throw new ScriptException("the game does not equip " + text);
            Debug.Log("[script] " + player.GetPlayerName() + " equips " + text);
            return true;
        }

        // skiptime SECONDS (the server): the world's clock moves on.
        private static bool SkipTime(string text, StepRun run)
        {
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) throw new ScriptException("the world's clock is the server's");
            double seconds = double.Parse(text, CultureInfo.InvariantCulture);
            net.SetNetTime(net.GetTimeSeconds() + seconds);
            Debug.Log("[script] the world's clock moves on " + seconds.ToString(CultureInfo.InvariantCulture) + " s to "
                + net.GetTimeSeconds().ToString("0", CultureInfo.InvariantCulture) + " s (day " + (long)(net.GetTimeSeconds() / EnvMan.instance.m_dayLengthSec) + ")");
            return true;
        }

        // tame NAME: the nearest creature NAME is tamed, as the game's taming ends, and follows the player.
        private static bool Tame(string text, StepRun run)
        {
            var player = Me();
            var creature = Alive(Script.Nearest<Character>(text));
            if (creature == null)
            {
                run.Why = "there is no " + text + " near the player";
                return false;
            }
            if (!InReach(player, creature, text, run)) return false;
            var tameable = creature.GetComponent<Tameable>() ?? throw new ScriptException("the game does not tame " + text);
            tameable.TameFor(player);
            Debug.Log("[script] " + player.GetPlayerName() + " tames " + Utils.GetPrefabName(creature.gameObject) + " " + creature.GetZDOID());
            return true;
        }

        private static Player Me() => Player.m_localPlayer ? Player.m_localPlayer : throw new ScriptException("there is no player in this game");

        private static ItemDrop.ItemData Carried(Player player, string name) =>
            player.GetInventory().GetAllItems().FirstOrDefault(i => Names(i, i.m_dropPrefab).Contains(name, StringComparer.OrdinalIgnoreCase))
            ?? throw new ScriptException("the player carries no " + name);

        // An item's prefab name, its name and its name as shown.
        private static string[] Names(ItemDrop.ItemData item, GameObject prefab) =>
            new[] { prefab == null ? null : prefab.name, item?.m_shared.m_name, Localization.instance.Localize(item?.m_shared.m_name) };

        // "NAME" or "NAME N" (the name may hold spaces).
        private static (string, int) NameAndCount(string text, int count)
        {
            int space = text.LastIndexOf(' ');
            if (space > 0 && int.TryParse(text.Substring(space + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                return (text.Substring(0, space).Trim(), n);
            return (text.Trim(), count);
        }
    }
}
