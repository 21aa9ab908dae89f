// Stand-in for the host: the game's start. Makes the game's own objects once the plug-ins have woken (as the game
// does when a world loads): the item database and scene with a few base prefabs, the environment, the networking
// (a listening server, or a client that joins with its platform id and character), then raises the modding
// library's events. On a client it also makes the screens and the local player.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ALIVE.Stubs
{
    public static class GameWorld
    {
        private static GameObject _prefabRoot;
        private static Action _join;
        private static Action _joinAgain;
        private static bool _saidWaiting;
        private static bool _kicked;

        /// <summary>A dedicated server for the named world, listening on the loopback port (0: any free port).</summary>
        public static int StartServer(int port, string worldName)
        {
            var uid = NewUid();
            ZNet.SetIdentity(uid, new World { m_name = worldName, m_seedName = worldName, m_seed = worldName.GetStableHashCode(), m_uid = uid });
            var main = MakeGame();
            new WorldGenerator(ZNet.World);
            var net = main.AddComponent<ZNet>();
            net.m_isServer = true;
            new ZRoutedRpc(true).SetUID(uid);
            net.m_network = Network.Listen(port);
            Ready(false);
            Debug.Log("Dedicated server for world '" + worldName + "' listening on 127.0.0.1:" + net.m_network.Port + " (peer " + uid + ")");
            return net.m_network.Port;
        }

        /// <summary>A game client whose player is in the world and who has joined the server at host:port.</summary>
        public static void StartClient(string address, string platformId, string characterName)
        {
            var uid = NewUid();
            ZNet.SetIdentity(uid, new World());
            var main = MakeGame();
            foreach (var screen in new[] { typeof(Hud), typeof(MessageHud), typeof(EnemyHud), typeof(Chat), typeof(TextViewer), typeof(GameCamera), typeof(EventSystem) })
                main.AddComponent(screen);
            EventSystem.current = main.GetComponent<EventSystem>();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.SetParent(main.GetComponent<GameCamera>().transform, false);
            var net = main.AddComponent<ZNet>();
            new ZRoutedRpc(false).SetUID(uid);
            Ready(true);
            var player = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            player.SetPlayerName(characterName);
            player.name = "Player";
            Player.m_localPlayer = player;
            _join = _joinAgain = () =>
            {
                net.m_network = Network.Connect(address, uid, platformId, characterName, player.GetZDOID(), player.transform.position, out net.m_netTime);
                // The character stands on the ground of the server's world, as at the game's spawn point.
                var at = player.transform.position;
                at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
                player.transform.position = at;
                player.GetNView()?.GetZDO()?.SetPosition(at);
                Debug.Log("Joined " + address + " as " + platformId + " (" + characterName + ", peer " + uid + ")");
            };
            TryJoin();
        }

        /// <summary>
        /// Joins the client's server if it is there yet; until then the game runs on and waits for one, as the
        /// game's own menu does. True once joined.
        /// </summary>
        public static bool TryJoin()
        {
            if (_join == null) return true;
            try
            {
                _join();
                _join = null;
                return true;
            }
            catch (System.Net.Sockets.SocketException e)
            {
                if (!_saidWaiting) Debug.Log("No server to join yet (" + e.Message + "); waiting for one.");
                _saidWaiting = true;
                return false;
            }
        }

        /// <summary>The server's connection dropped: unless the server kicked this game, the player joins again once the
        /// server is back, as a person would from the game's menu.</summary>
        internal static void Lost()
        {
            Debug.Log(_kicked ? "Kicked by the server." : "The connection to the server was lost; joining again once it is back.");
            if (_kicked) return;
            _join = _joinAgain;
            _saidWaiting = false;
        }

        internal static void Kicked() => _kicked = true;

        private static long NewUid()
        {
            long uid;
            do uid = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0) & long.MaxValue;
            while (uid == 0L);
            return uid;
        }

        // The objects every game has: scene, item database, environment, zones, events.
        private static GameObject MakeGame()
        {
            new ZDOMan();
            var main = new GameObject("_GameMain");
            foreach (var part in new[] { typeof(Game), typeof(ObjectDB), typeof(EnvMan), typeof(ZoneSystem), typeof(RandEventSystem), typeof(Pathfinding) })
                main.AddComponent(part);
            BasePrefabs();
            BuildSteps.Pieces(Prefab);
            // What the game draws of each: a blank placeholder where the stand-in made nothing to draw.
            foreach (Transform prefab in _prefabRoot.transform)
                if (prefab.GetComponentsInChildren<Renderer>(true).Length == 0) prefab.gameObject.AddComponent<MeshRenderer>();
            // The scene wakes after the item database is filled, as a world's scene does.
            var scene = new GameObject("_NetScene");
            scene.SetActive(false);
            var netScene = scene.AddComponent<ZNetScene>();
            netScene.m_prefabs.AddRange(ObjectDB.instance.m_items);
            foreach (Transform prefab in _prefabRoot.transform)
                if (!netScene.m_prefabs.Contains(prefab.gameObject)) netScene.m_prefabs.Add(prefab.gameObject);
            scene.SetActive(true);
            Engine.Awaken(netScene);
            return main;
        }

        // The modding library's events, once the game's prefabs exist; the custom GUI on a client.
        private static void Ready(bool client)
        {
            Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
            if (client) Jotunn.Managers.GUIManager.CustomGUIAvailable();
        }

        // The prefabs the plug-ins clone from: a player, a chest, a sign, a tool, coins, a club, meat, a boar, a greydwarf and a bush.
        // They sit under an inactive root, so they never wake; their copies do.
        private static void BasePrefabs()
        {
            _prefabRoot = new GameObject("_Prefabs");
            _prefabRoot.SetActive(false);

            var player = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Skills), typeof(VisEquipment), typeof(Player));
            player.GetComponent<Player>().m_name = "Human";
            player.GetComponent<Player>().m_faction = Character.Faction.Players;
            player.GetComponent<ZNetView>().m_persistent = true;
            player.layer = LayerMask.NameToLayer("character");
            var visual = new GameObject("Visual");
            visual.transform.SetParent(player.transform, false);
            // A player's animator: walking, the poses of a seat, a bed, a station and a sit on the ground (held), the emotes
            // (each plays once) and the stop that ends one.
            var moves = new[] { ("forward_speed", AnimatorControllerParameterType.Float), ("onGround", AnimatorControllerParameterType.Bool),
                ("inWater", AnimatorControllerParameterType.Bool), ("attach_chair", AnimatorControllerParameterType.Bool),
                ("attach_bed", AnimatorControllerParameterType.Bool), ("crafting", AnimatorControllerParameterType.Int),
                ("emote_sit", AnimatorControllerParameterType.Bool), ("emote_stop", AnimatorControllerParameterType.Trigger) }
                .Concat(new[] { "wave", "challenge", "cheer", "nonono", "thumbsup", "point", "blowkiss", "bow", "cower", "cry", "despair", "flex",
                    "comehere", "headbang", "kneel", "laugh", "roar", "shrug", "dance", "relax", "toast", "rest", "vibe", "loveyou", "count" }
                    .Select(emote => ("emote_" + emote, AnimatorControllerParameterType.Trigger)));
            visual.AddComponent<Animator>().m_parameters = moves.Select(m => new AnimatorControllerParameter { name = m.Item1, type = m.Item2 }).ToArray();
            visual.AddComponent<SkinnedMeshRenderer>();

            var chest = Prefab("piece_chest_wood", typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Container), typeof(WearNTear));
            chest.GetComponent<Piece>().m_name = "$piece_chestwood";
            chest.GetComponent<Container>().m_name = "$piece_chestwood";
            chest.GetComponent<ZNetView>().m_persistent = true;
            var lid = new GameObject("New");
            lid.transform.SetParent(chest.transform, false);
            lid.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "chest" };
            lid.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "chest" };
            chest.GetComponent<WearNTear>().m_new = lid;

            var sign = Prefab("sign", typeof(ZNetView), typeof(BoxCollider), typeof(Piece), typeof(Sign), typeof(WearNTear));
            sign.GetComponent<Piece>().m_name = "$piece_sign";
            sign.GetComponent<ZNetView>().m_persistent = true;
            var board = new GameObject("New");
            board.transform.SetParent(sign.transform, false);
            board.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "sign" };
            board.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "sign" };
            sign.GetComponent<WearNTear>().m_new = board;

            var hammer = Prefab("Hammer", typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
            var tool = hammer.GetComponent<ItemDrop>().m_itemData;
            tool.m_shared.m_name = "$item_hammer";
            tool.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            tool.m_shared.m_useDurability = true;
            tool.m_dropPrefab = hammer;

            var coins = Prefab("Coins", typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
            var coin = coins.GetComponent<ItemDrop>().m_itemData;
            coin.m_shared.m_name = "$item_coins";
            coin.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            coin.m_shared.m_maxStackSize = 999;
            coin.m_shared.m_weight = 0.01f;
            coin.m_dropPrefab = coins;

            var club = Prefab("Club", typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
            var weapon = club.GetComponent<ItemDrop>().m_itemData;
            weapon.m_shared.m_name = "$item_club";
            weapon.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            weapon.m_shared.m_skillType = Skills.SkillType.Clubs;
            weapon.m_shared.m_damages.m_blunt = 6f;
            weapon.m_shared.m_useDurability = true;
            weapon.m_dropPrefab = club;

            var meat = Prefab("RawMeat", typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
            var raw = meat.GetComponent<ItemDrop>().m_itemData;
            raw.m_shared.m_name = "$item_meat_raw";
            raw.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            raw.m_shared.m_maxStackSize = 50;
            raw.m_dropPrefab = meat;

            // A creature of the wilds, for the content's hunts: it drops meat, and can be tamed.
            var boar = Prefab("Boar", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI), typeof(CharacterDrop), typeof(Tameable));
            boar.GetComponent<Character>().m_name = "$enemy_boar";
            boar.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
            boar.GetComponent<Character>().m_health = 10f;
            boar.GetComponent<ZNetView>().m_persistent = true;
            boar.layer = player.layer;
            boar.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = meat });
            // Its body is drawn with the creature shader, whose hue, saturation and value the game's star levels shift.
            var skin = new Shader { name = "Custom/Creature" };
            skin.m_properties.Add(("_Hue", UnityEngine.Rendering.ShaderPropertyType.Range, new Vector2(-0.5f, 0.5f)));
            skin.m_properties.Add(("_Saturation", UnityEngine.Rendering.ShaderPropertyType.Range, new Vector2(-1f, 1f)));
            skin.m_properties.Add(("_Value", UnityEngine.Rendering.ShaderPropertyType.Range, new Vector2(-1f, 1f)));
            skin.m_properties.Add(("_EmissionColor", UnityEngine.Rendering.ShaderPropertyType.Color, Vector2.zero));
            var hide = new GameObject("Visual");
            hide.transform.SetParent(boar.transform, false);
            hide.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(skin) { name = "boar" };

            // Bare hands, a boar's tusks and a greydwarf's claws: what each body strikes with when nothing is in its hand.
            player.GetComponent<Player>().m_unarmedWeapon = Attack("PlayerUnarmed", Skills.SkillType.Unarmed, 6f);
            boar.GetComponent<Humanoid>().m_defaultItems = new[] { Attack("Boar_attack", Skills.SkillType.Unarmed, 5f).gameObject };
            // A hostile creature of the forest, for the sentries and the tames to fight.
            var greydwarf = Prefab("Greydwarf", typeof(ZNetView), typeof(Rigidbody), typeof(CapsuleCollider), typeof(Humanoid), typeof(MonsterAI));
            greydwarf.GetComponent<Humanoid>().m_name = "$enemy_greydwarf";
            greydwarf.GetComponent<Humanoid>().m_faction = Character.Faction.ForestMonsters;
            greydwarf.GetComponent<Humanoid>().m_health = 20f;
            greydwarf.GetComponent<Humanoid>().m_defaultItems = new[] { Attack("Greydwarf_attack", Skills.SkillType.Unarmed, 4f).gameObject };
            greydwarf.GetComponent<ZNetView>().m_persistent = true;
            greydwarf.layer = player.layer;

            // The game's interface sounds, loaded with it: blank clips under their names.
            foreach (var sound in new[] { "sfx_gui_select", "sfx_gui_craft" }) Engine.Track(new AudioClip { name = sound });

            ObjectDB.instance.m_items.Add(hammer);
            ObjectDB.instance.m_items.Add(coins);
            ObjectDB.instance.m_items.Add(club);
            ObjectDB.instance.m_items.Add(meat);
            // Hilda's goods in the example pack (arrows and cooked meat), berries, and what the stations take and make.
            const ItemDrop.ItemData.ItemType Consumable = ItemDrop.ItemData.ItemType.Consumable, Materials = ItemDrop.ItemData.ItemType.Material;
            foreach (var (name, shared, stack, type) in new[] { ("ArrowWood", "$item_arrow_wood", 100, Consumable), ("CookedMeat", "$item_meat_cooked", 20, Consumable),
                ("Raspberry", "$item_raspberries", 50, Consumable), ("CopperOre", "$item_copperore", 50, Materials), ("Copper", "$item_copper", 50, Materials),
                ("MeadBaseTasty", "$item_meadbasetasty", 50, Materials), ("MeadTasty", "$item_mead_tasty", 50, Materials) })
            {
                var goods = Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(ItemDrop));
                var data = goods.GetComponent<ItemDrop>().m_itemData;
                data.m_shared.m_name = shared;
                data.m_shared.m_itemType = type;
                data.m_shared.m_maxStackSize = stack;
                data.m_dropPrefab = goods;
                ObjectDB.instance.m_items.Add(goods);
            }

            // A bush of the wilds that is picked (Pickable.RPC_Pick): it gives raspberries.
            var bush = Prefab("RaspberryBush", typeof(ZNetView), typeof(Pickable));
            bush.GetComponent<ZNetView>().m_persistent = true;
            bush.GetComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab("Raspberry");
        }

        // A body's own attack: an item that hits for its blunt damage.
        private static ItemDrop Attack(string name, Skills.SkillType skill, float blunt)
        {
            var attack = Prefab(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
            attack.m_itemData.m_shared.m_name = name;
            attack.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            attack.m_itemData.m_shared.m_skillType = skill;
            attack.m_itemData.m_shared.m_damages.m_blunt = blunt;
            attack.m_itemData.m_dropPrefab = attack.gameObject;
            return attack;
        }

        private static GameObject Prefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(_prefabRoot.transform, false);
            foreach (var c in components) prefab.AddComponent(c);
            return prefab;
        }
    }
}
