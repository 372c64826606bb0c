// Stand-in host world (no counterpart in the game): builds a level in progress out of the stand-in game classes, adds remote players, prints the state.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace StandIn
{
    public static class GameWorld
    {
        static readonly List<GameObject> levelObjects = new List<GameObject>();
        static readonly string[] Enemies = { "Duck", "Animal" };
        static readonly (string name, float min, float max)[] Valuables = { ("Valuable Boombox", 300f, 900f), ("Valuable Camera", 100f, 400f), ("Valuable Crystal Ball", 1000f, 3000f) };
        static readonly (string name, SemiFunc.itemType type)[] Items =
            { ("Item Gun Handgun", SemiFunc.itemType.gun), ("Item Melee Inflatable Hammer", SemiFunc.itemType.melee), ("Item Grenade Explosive", SemiFunc.itemType.grenade),
              ("Item Health Pack", SemiFunc.itemType.healthPack), ("Item Orb Zero Gravity", SemiFunc.itemType.orb) };
        static Dictionary<string, Item> items;

        static PrefabRef Ref(string path) => new PrefabRef { PrefabName = Path.GetFileName(path), ResourcePath = path };
        static T Asset<T>(string name) where T : ScriptableObject, new() { var a = ScriptableObject.CreateInstance<T>(); a.name = name; return a; }
        static T Add<T>(GameObject go) where T : Component => go.AddComponent<T>();
        static GameObject Child(GameObject parent, string name, Vector3 local) { var c = new GameObject(name); c.transform.SetParent(parent.transform, false); c.transform.localPosition = local; return c; }

        // A grabbable body: rigidbody, box collider, photon view, PhysGrabObject.
        static PhysGrabObject Body(GameObject go, Vector3 size, float mass = 1f)
        {
            var rb = Add<Rigidbody>(go); rb.mass = mass;
            Add<BoxCollider>(go).size = size;
            var pv = Add<PhotonView>(go);
            var p = Add<PhysGrabObject>(go); p.rb = rb; p.photonView = pv;
            return p;
        }

        static void Register()
        {
            foreach (var n in Enemies.Append("Upscream")) Prefabs.Add("Enemies/Enemy - " + n, () => MakeEnemy(n));
            foreach (var v in Valuables) Prefabs.Add("Valuables/" + v.name, () => MakeValuable(v.name, v.min, v.max));
            foreach (var i in Items) Prefabs.Add("Items/" + i.name, () => MakeItem(i.name, i.type));
            foreach (SemiFunc.Rarity r in System.Enum.GetValues(typeof(SemiFunc.Rarity))) Prefabs.Add("Cosmetics/Cosmetic World Object " + r, () => MakeToken(r));
            Prefabs.Add("Items/Item Cart Medium", MakeCart);
            items = Items.ToDictionary(i => i.name, i => { var a = Asset<Item>(i.name); a.itemName = i.name.Substring(5); a.itemType = i.type; a.prefab = Ref("Items/" + i.name); return a; });
        }

        static GameObject MakeEnemy(string kind)
        {
            var root = new GameObject("Enemy - " + kind);
            var ep = Add<EnemyParent>(root); ep.enemyName = kind;
            var eo = Child(root, "Enemy", Vector3.zero);
            var e = Add<Enemy>(eo); e.EnemyParent = ep; ep.Enemy = e; e.CenterTransform = eo.transform;
            e.PhotonView = Add<PhotonView>(eo);
            e.Health = Add<EnemyHealth>(eo); e.Health.enemy = e; e.HasHealth = true;
            e.NavMeshAgent = Add<EnemyNavMeshAgent>(eo); e.NavMeshAgent.Agent = Add<UnityEngine.AI.NavMeshAgent>(eo); e.HasNavMeshAgent = true;
            e.Vision = Add<EnemyVision>(eo); e.Vision.enemy = e; e.HasVision = true;
            e.StateChaseBegin = Add<EnemyStateChaseBegin>(eo); e.HasStateChaseBegin = e.HasStateChase = true;
            e.StateStunned = Add<EnemyStateStunned>(eo); e.HasStateStunned = true;
            Add<EnemyWalker>(eo).enemy = e;
            var bo = Child(root, "Enemy Rigidbody", Vector3.up * 0.5f);
            var body = Body(bo, new Vector3(0.8f, 1f, 0.8f), 3f); body.isEnemy = true;
            var er = Add<EnemyRigidbody>(bo); er.enemy = e; er.rb = body.rb; er.physGrabObject = body; er.followTarget = eo.transform;
            e.Rigidbody = er; e.HasRigidbody = true;
            return root;
        }

        static GameObject MakeValuable(string name, float min, float max)
        {
            var go = new GameObject(name);
            var vo = Add<ValuableObject>(go); vo.physGrabObject = Body(go, Vector3.one * 0.4f);
            vo.valuePreset = Asset<ValuableValuePreset>(name + " Value"); vo.valuePreset.valueMin = min; vo.valuePreset.valueMax = max;
            return go;
        }

        static GameObject MakeItem(string name, SemiFunc.itemType type)
        {
            var go = new GameObject(name);
            var p = Body(go, Vector3.one * 0.3f, 0.5f);
            var ia = Add<ItemAttributes>(go); ia.item = items[name]; ia.itemName = ia.item.itemName; ia.physGrabObject = p;
            if (type == SemiFunc.itemType.gun || type == SemiFunc.itemType.orb || type == SemiFunc.itemType.grenade) Add<ItemToggle>(go);
            if (type == SemiFunc.itemType.gun || type == SemiFunc.itemType.orb) Add<ItemBattery>(go).itemAttributes = ia;
            if (type == SemiFunc.itemType.gun) { var g = Add<ItemGun>(go); g.physGrabObject = p; g.itemToggle = go.GetComponent<ItemToggle>(); g.gunMuzzle = Child(go, "Muzzle", Vector3.forward * 0.2f).transform; }
            if (type == SemiFunc.itemType.melee) Add<ItemMelee>(go);
            if (type == SemiFunc.itemType.grenade) Add<ItemGrenade>(go);
            if (type == SemiFunc.itemType.orb) Add<ItemOrb>(go);
            return go;
        }

        static GameObject MakeToken(SemiFunc.Rarity r)
        {
            var go = new GameObject("Cosmetic World Object " + r);
            var c = Add<CosmeticWorldObject>(go); c.rarity = r; c.physGrabObject = Body(go, Vector3.one * 0.5f);
            return go;
        }

        static GameObject MakeCart()
        {
            var go = new GameObject("Item Cart Medium");
            Body(go, new Vector3(1f, 0.8f, 1.5f), 4f);
            var box = Child(go, "In Cart", Vector3.up * 0.5f); box.transform.localScale = new Vector3(0.9f, 0.6f, 1.4f);
            Add<PhysGrabCart>(go).inCart = box.transform;
            return go;
        }

        // The managers and the level list, the local player, then the first level.
        public static void Create()
        {
            Register();
            var gm = new GameObject("Game Managers");
            Add<GameManager>(gm).gameMode = 1;
            GameManager.instance.lobbyType = GameManager.LobbyTypes.Public;
            var rm = Add<RunManager>(gm);
            string[] levelNames = { "Manor", "Museum" };
            rm.levels = levelNames.Select(n => Asset<Level>("Level - " + n)).ToList();
            foreach (var l in rm.levels) { var lv = Asset<LevelValuables>(l.name + " Valuables"); lv.small.AddRange(Valuables.Select(v => Ref("Valuables/" + v.name))); l.ValuablePresets.Add(lv); }
            rm.levelShop.Add(Asset<Level>("Level - Shop"));
            rm.levelArena.Add(Asset<Level>("Level - Arena"));
            rm.levelLobby = Asset<Level>("Level - Lobby"); rm.levelLobbyMenu = Asset<Level>("Level - Lobby Menu"); rm.levelMainMenu = Asset<Level>("Level - Main Menu");
            rm.levelSplashScreen = Asset<Level>("Level - Splash Screen"); rm.levelTutorial = Asset<Level>("Level - Tutorial"); rm.levelRecording = Asset<Level>("Level - Recording");
            rm.levelCurrent = rm.levels[0];
            var sm = Add<StatsManager>(gm);
            foreach (var i in items.Values) sm.itemDictionary[i.name] = i;
            sm.savedLobbyTypes.AddRange(new[] { GameManager.LobbyTypes.Private, GameManager.LobbyTypes.Public });
            Add<GameDirector>(gm);
            Add<LevelGenerator>(gm);
            Add<RoundDirector>(gm);
            var ed = Add<EnemyDirector>(gm);
            ed.enemiesDifficulty1.Add(Setup(Enemies[0])); ed.enemiesDifficulty2.Add(Setup(Enemies[1])); ed.enemiesDifficulty3.Add(Setup("Upscream"));
            Add<ValuableDirector>(gm).cosmeticWorldObjectSetups = System.Enum.GetValues(typeof(SemiFunc.Rarity)).Cast<SemiFunc.Rarity>()
                .Select(r => new ValuableDirector.CosmeticWorldObjectSetup { rarity = r, prefab = Ref("Cosmetics/Cosmetic World Object " + r) }).ToList();
            var mm = Add<MetaManager>(gm); mm.colors.AddRange(new[] { Color.red, Color.green, Color.blue, Color.yellow }); mm.colorsUIOrder.AddRange(mm.colors); mm.colorsEquipped = new[] { 0, 1 };
            mm.cosmeticAssets.AddRange(new[] { "Hat", "Glasses", "Scarf" });
            Add<InputManager>(gm); Add<DataDirector>(gm); Add<ChatManager>(gm); Add<DiscordManager>(gm); Add<CosmeticWorldObjectUI>(gm); Add<MenuManager>(gm);
            Add<NetworkManager>(gm); Add<Platforms.PlatformManager>(gm);
            Add<SteamLobbyManager>(gm).currentLobby = new Steamworks.Data.Lobby(109775240000000001UL) { Owner = new Steamworks.Friend(Steamworks.SteamClient.SteamId) };
            var pun = new GameObject("Pun Manager"); Add<PhotonView>(pun).ViewID = 999; Add<PunManager>(pun);   // a scene view: the same id in every host
            MakePlayer(PhotonNetwork.LocalPlayer, true);
            sm.PlayersAddAll();
            sm.SaveFileCreate("SAVE_WORLD");
            BuildLevel();
        }

        static EnemySetup Setup(string kind) { var s = Asset<EnemySetup>("Enemy - " + kind); s.spawnObjects.Add(Ref("Enemies/Enemy - " + kind)); return s; }

        static PlayerAvatar MakePlayer(Player owner, bool local)
        {
            var go = new GameObject(local ? "PlayerAvatar" : "PlayerAvatar " + owner.NickName);
            var body = Body(go, new Vector3(0.6f, 1.8f, 0.6f), 2f); body.isPlayer = true; body.photonView.OwnerActorNr = owner.ActorNumber; body.photonView.ViewID = PhotonView.PlayerId(owner.ActorNumber);
            var a = Add<PlayerAvatar>(go); a.isLocal = local; a.playerName = owner.NickName; a.steamID = owner.UserId; a.photonView = body.photonView;
            a.playerHealth = Add<PlayerHealth>(go); a.playerHealth.playerAvatar = a;
            a.tumble = Add<PlayerTumble>(go); a.tumble.playerAvatar = a; a.tumble.physGrabObject = body;
            a.physGrabber = Add<PhysGrabber>(go); a.physGrabber.playerAvatar = a;
            a.playerAvatarVisuals = Add<PlayerAvatarVisuals>(go); a.playerAvatarVisuals.playerAvatar = a;
            a.playerCosmetics = Add<PlayerCosmetics>(go);
            a.tumbleWings = Child(go, "Tumble Wings", new Vector3(0f, 1.2f, -0.3f)); Add<MeshRenderer>(a.tumbleWings).material = new Material(Shader.Find("Standard")); Add<AudioSource>(a.tumbleWings); a.tumbleWings.SetActive(false);
            var vc = Add<PlayerVoiceChat>(go); vc.playerAvatar = a; vc.photonView = a.photonView; vc.recorder = Add<Recorder>(go); vc.localVoice = new LocalVoiceAudioShort();
            Add<WebRtcAudioDsp>(go);
            var ho = new GameObject("Death Head " + owner.NickName);
            a.playerDeathHead = Add<PlayerDeathHead>(ho); a.playerDeathHead.playerAvatar = a; a.playerDeathHead.physGrabObject = Body(ho, Vector3.one * 0.4f, 0.5f);
            ho.SetActive(false);
            if (local)
            {
                PlayerAvatar.instance = a; PlayerVoiceChat.instance = vc;
                var pc = Add<PlayerController>(go); pc.rb = body.rb; pc.playerAvatarScript = a; pc.playerSteamID = a.steamID; pc.CollisionGrounded = Add<PlayerCollisionGrounded>(go);
                var co = new GameObject("Player Camera") { tag = "MainCamera" };
                var cam = Add<Camera>(co);
                a.localCamera = Add<PlayerLocalCamera>(co); a.localCamera.playerAvatar = a;
                co.transform.position = go.transform.position + Vector3.up * a.localCamera.eyeHeight;
                Add<CameraAim>(co); Add<CameraPosition>(co); Add<CameraZoom>(co).cams.Add(cam);
                GameDirector.instance.MainCamera = cam;
            }
            GameDirector.instance.PlayerList.Add(a);
            return a;
        }

        public static PlayerAvatar AddRemote(string name, string steamId)
        {
            var owner = Net.AddPlayer(name, steamId);
            return owner == null ? null : AddRemote(owner);   // null: the room is closed
        }

        // An avatar for a player already in the room (one joined through the relay).
        public static PlayerAvatar AddRemote(Player owner)
        {
            var a = MakePlayer(owner, false);
            a.playerPing = 40;
            a.Spawn(TruckPoint() + Vector3.right * GameDirector.instance.PlayerList.Count, Quaternion.identity, false);
            if (StatsManager.instance) StatsManager.instance.PlayersAddAll();
            if (PhotonNetwork.IsMasterClient && PunManager.instance) PunManager.instance.SyncAllDictionaries();   // the host hands its stats to whoever arrives
            return a;
        }

        static Vector3 TruckPoint() => TruckSafetySpawnPoint.instance ? TruckSafetySpawnPoint.instance.transform.position : Vector3.zero;

        // The current level's objects: floor, truck and layout points always; enemies, valuables, extraction points, cart, item and token box in a level. Called by Create and when RunManager finishes a level change.
        public static void BuildLevel()
        {
            foreach (var o in levelObjects) Object.Destroy(o);
            levelObjects.Clear();
            var rd = RoundDirector.instance;
            rd.extractionPointList.Clear(); rd.cosmeticWorldObjects.Clear(); rd.extractionPointActive = rd.allExtractionPointsCompleted = false;
            rd.currentHaul = rd.extractionPointsCompleted = rd.extractionPoints = 0;
            var floor = Keep(new GameObject("Floor")); floor.transform.position = Vector3.down * 0.5f; Add<BoxCollider>(floor).size = new Vector3(400f, 1f, 400f);
            var truck = Keep(new GameObject("Truck"));
            truck.transform.position = new Vector3(0f, 0f, -10f);
            var spawn = Child(truck, "Truck Safety Spawn Point", Vector3.zero); Add<TruckSafetySpawnPoint>(spawn);
            Add<TruckScreenText>(truck); Add<TruckScreenOpen>(truck);
            var tp = Add<LevelPoint>(truck); tp.Room = Add<LevelRoom>(truck); tp.Room.Truck = true;
            LevelGenerator.Instance.LevelPathTruck = tp;
            for (int i = 0; i < 4; i++) { var lp = Keep(new GameObject("Level Point " + i)); lp.transform.position = new Vector3(i * 5f - 7.5f, 0f, 10f); Add<LevelPoint>(lp).Room = Add<LevelRoom>(lp); }
            if (SemiFunc.RunIsLevel())
            {
                for (int i = 0; i < Enemies.Length; i++)
                    Spawn("Enemies/Enemy - " + Enemies[i], new Vector3(i * 6f - 3f, 0f, 15f)).GetComponent<EnemyParent>().SetupDone = true;
                for (int i = 0; i < Valuables.Length; i++) Spawn("Valuables/" + Valuables[i].name, new Vector3(i * 2f - 2f, 0.2f, 5f));
                for (int i = 0; i < 2; i++)
                {
                    var ep = Keep(new GameObject("Extraction Point " + (i + 1)));
                    ep.transform.position = new Vector3(i * 12f - 6f, 0f, 8f);
                    Add<ExtractionPoint>(ep).extractionArea = Child(ep, "Extraction Area", Vector3.zero);
                    rd.extractionPointList.Add(ep);
                }
                rd.extractionPoints = 2; rd.haulGoal = 1000;
                Spawn("Items/Item Cart Medium", new Vector3(2f, 0.4f, -6f));
                Spawn("Items/" + Items[0].name, new Vector3(-2f, 0.2f, -6f));
                rd.cosmeticWorldObjects.Add(Spawn("Cosmetics/Cosmetic World Object " + SemiFunc.Rarity.Common, new Vector3(0f, 0.3f, 12f)).GetComponent<CosmeticWorldObject>());
            }
            int n = 0;
            foreach (var p in GameDirector.instance.PlayerList.Where(p => p))
            {
                if (p.deadSet) { p.Revive(false); p.playerHealth.health = p.playerHealth.maxHealth; }
                p.Spawn(TruckPoint() + Vector3.right * n++, Quaternion.identity, false);
            }
            RenderSettings.fog = true;   // each level scene comes with its fog
            LevelGenerator.Instance.Generated = LevelGenerator.Instance.NavMeshReady = true;
        }

        static GameObject Keep(GameObject go) { levelObjects.Add(go); return go; }
        static GameObject Spawn(string path, Vector3 at) => Keep(SemiFunc.IsMultiplayer() ? PhotonNetwork.InstantiateRoomObject(path, at, Quaternion.identity) : Object.Instantiate(Resources.Load<GameObject>(path), at, Quaternion.identity));

        static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", v.x, v.y, v.z);

        public static string Print()
        {
            var sb = new StringBuilder();
            var rm = RunManager.instance;
            sb.AppendLine("level: " + (rm && rm.levelCurrent ? rm.levelCurrent.name : "-") + (rm ? " #" + (rm.levelsCompleted + 1) + (rm.restarting ? " (changing)" : "") : "") + (SemiFunc.LevelGenDone() ? "" : " (not generated)"));
            sb.AppendLine("money: $" + SemiFunc.StatGetRunCurrency());
            sb.AppendLine("ambient light: " + RenderSettings.ambientLight.r.ToString("0.00", CultureInfo.InvariantCulture));
            sb.AppendLine("players:");
            foreach (var p in GameDirector.instance ? GameDirector.instance.PlayerList.Where(p => p) : Enumerable.Empty<PlayerAvatar>())
                sb.AppendLine($"  {p.playerName} [{p.steamID}] {V(p.transform.position)} health {p.playerHealth.health}/{p.playerHealth.maxHealth}{(p.deadSet ? " dead" : "")}{(p.isTumbling ? " tumbling" : "")}{(p.isLocal ? " (local)" : "")}");
            sb.AppendLine("enemies:");
            foreach (var ep in EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Enemy) : Enumerable.Empty<EnemyParent>())
                sb.AppendLine($"  {ep.enemyName} {V(ep.Enemy.transform.position)} health {ep.Enemy.Health.healthCurrent}/{ep.Enemy.Health.health} {ep.Enemy.CurrentState}{(ep.Spawned ? "" : " (despawned)")}");
            sb.AppendLine("valuables:");
            foreach (var v in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                sb.AppendLine($"  {v.name} ${v.dollarValueCurrent:0} {V(v.transform.position)}");
            var sm = StatsManager.instance;
            var dir = Application.persistentDataPath + "/saves";
            var saves = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(s => s).ToList() : new List<string>();
            sb.AppendLine("saves: " + string.Join(", ", saves.Select(s => s + (sm && sm.saveFileCurrent == s ? " (current)" : "") + " [" + string.Join(" ", Directory.GetFiles(dir + "/" + s).Select(Path.GetFileName).OrderBy(f => f)) + "]")));
            return sb.ToString();
        }
    }
}
