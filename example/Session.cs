// The stand-in game session's lines: console commands, spawn, look, hit, press, equip, set, leave, wait.
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Turns each typed line into an action on the World it builds; every handled line except quit
    /// and wait then runs one host frame, so components react before the next line is read.
    /// </summary>
    public sealed class Session
    {
        public readonly World World;

        public Session(bool bloodPack = false)
        {
            World = new World(bloodPack);
        }

        private Player Player
        {
            get { return World.Player; }
        }

        // Runs one typed line and a frame after it; false for `quit`.
        public bool Run(string line)
        {
            // Splitting drops empty words, so '  hit   20 ' gives [hit, 20]; every command except
            // quit and leave reads words[1].
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return true;
            switch (words[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "spawn":
                    // The distance defaults to 3 m, and only a literal fourth word 'peer' hands
                    // the new object's ZDO to PeerSession.
                    Spawn(words[1], words.Length > 2 ? Number(words[2]) : 3f, words.Length > 3 && words[3] == "peer");
                    break;
                case "look":
                    Look(words[1]);
                    break;
                case "hit":
                    // The skill is parsed case-insensitively; without it the hit counts as Swords.
                    Hit(Number(words[1]), words.Length > 2 ? Enum.Parse<Skills.SkillType>(words[2], true) : Skills.SkillType.Swords);
                    break;
                case "press":
                    Press(words[1]);
                    break;
                case "equip":
                    var item = new ItemDrop.ItemData();
                    item.m_shared.m_itemType = Enum.Parse<ItemDrop.ItemData.ItemType>(words[1], true);
                    // Only item types whose name contains 'Weapon' get the SwordIron prefab as
                    // their drop prefab.
                    if (item.m_shared.m_itemType.ToString().Contains("Weapon"))
                        item.m_dropPrefab = World.Prefab("SwordIron");
                    Player.EquipItem(item, true);
                    Say("Equipped " + item.m_shared.m_itemType + ".");
                    break;
                case "set":
                    Set(words[1], string.Join(" ", words.Skip(2)));
                    break;
                case "leave":
                    Leave();
                    break;
                case "wait":
                    // wait returns before the shared RunFrame, since RunSeconds already advances
                    // the host.
                    UnityHost.RunSeconds(Number(words[1]));
                    Say("Waited " + words[1] + " s.");
                    return true;
                default:
                    // Anything else goes to the in-game console; a line it rejects is echoed back
                    // as unknown.
                    if (!World.Console.TryRunCommand(line))
                        Say("Unknown line: " + line);
                    break;
            }
            UnityHost.RunFrame();
            return true;
        }

        private static float Number(string word)
        {
            // Invariant culture keeps '0.5' meaning one half under any machine locale.
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        private static void Say(string text)
        {
            System.Console.WriteLine("> " + text);
        }

        private void Spawn(string prefabName, float metres, bool peer)
        {
            GameObject prefab = World.Prefab(prefabName);
            if (prefab == null)
            {
                Say("No prefab " + prefabName + ".");
                return;
            }
            Transform body = Player.transform;
            // E.g. a player at the origin facing +Z and 'spawn Draugr 5' gives (0, 0, 5); the
            // rotation turns the new object back toward the player.
            Vector3 at = body.position + body.forward * metres;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(-body.forward));
            if (peer)
                go.GetComponent<ZNetView>().GetZDO().SetOwner(World.PeerSession);
            Character character = go.GetComponent<Character>();
            // The camera is aimed at the character's centre, or at the spawn point when there is
            // no Character, so a following hit lands on it.
            TurnTo(character != null ? character.GetCenterPoint() : at);
            Say("Spawned " + go.name + " " + metres.ToString("0.#", CultureInfo.InvariantCulture) + " m ahead" + (peer ? ", owned by another peer." : "."));
        }

        /// <summary>
        /// Only the camera turns; the body's forward is unchanged, so later spawns still go along
        /// the body's facing.
        /// </summary>
        private void TurnTo(Vector3 point)
        {
            Transform eye = World.Camera.transform;
            eye.rotation = Quaternion.LookRotation(point - eye.position);
        }

        private void Look(string word)
        {
            Transform best = null;
            float bestDistance = float.MaxValue;
            foreach (Transform t in UnityHost.Objects<Transform>())
            {
                // Inactive objects, including every template under the inactive Prefabs holder,
                // are skipped; the match is a case-insensitive substring, so 'draugr' finds
                // 'Draugr(Clone)'.
                if (t.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) < 0 || !t.gameObject.activeInHierarchy)
                    continue;
                float d = Vector3.Distance(t.position, World.Camera.transform.position);
                if (d < bestDistance)
                {
                    best = t;
                    bestDistance = d;
                }
            }
            if (best == null)
            {
                Say("Nothing named like " + word + ".");
                return;
            }
            // A child collider's bounds centre puts the crosshair on the body rather than on the
            // transform's origin, which for a character root is its feet.
            Collider collider = best.GetComponentInChildren<Collider>();
            TurnTo(collider != null ? collider.bounds.center : best.position);
            // One frame runs first so the player's hover check sees the new camera direction.
            UnityHost.RunFrame();
            GameObject hover = Player.GetHoverObject();
            Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
            Say("Looking at " + best.name + (hoverable != null ? ": " + hoverable.GetHoverText().Replace("\n", " ") : "."));
        }

        private void Hit(float slash, Skills.SkillType skill)
        {
            Transform eye = World.Camera.transform;
            RaycastHit[] hits = new RaycastHit[16];
            int count = Physics.RaycastNonAlloc(eye.position, eye.forward, hits, 50f);
            RaycastHit? best = null;
            for (int i = 0; i < count; i++)
            {
                Character c = hits[i].collider.GetComponentInParent<Character>();
                // Of up to 16 hits within 50 m, the nearest whose collider belongs to a Character
                // other than the local player wins; ground and ragdoll parts carry no Character
                // and are passed over.
                if (c != null && c != Player && (best == null || hits[i].distance < best.Value.distance))
                    best = hits[i];
            }
            if (best == null)
            {
                Say("Nothing under the crosshair to hit.");
                return;
            }
            Character target = best.Value.collider.GetComponentInParent<Character>();
            var hit = new HitData
            {
                m_hitType = HitData.HitType.PlayerHit,
                m_skill = skill,
                m_point = best.Value.point,
                m_dir = eye.forward,
                m_attacker = Player.GetZDOID(),
            };
            hit.m_damage.m_slash = slash;
            target.Damage(hit);
            Say("Hit " + target.name + " for " + slash + " slash (" + skill + "); health " + target.GetHealth() + "/" + target.GetMaxHealth() + ".");
        }

        private void Press(string what)
        {
            // The three game buttons go through ZInput; any other word is a KeyCode, so 'f'
            // presses KeyCode.F.
            if (what == "Use" || what == "Attack" || what == "Hide")
                ZInput.Press(what);
            else
                Input.Press(Enum.Parse<KeyCode>(what, true));
            Say("Pressed " + what + ".");
        }

        // The world goes away (its ZNet is destroyed) for a few frames, then a new one comes up, as on
        // leaving to the menu and joining again.
        private void Leave()
        {
            // The GameObject is kept so a new ZNet can go on it once the old component is gone.
            GameObject main = ZNet.instance.gameObject;
            Object.Destroy(ZNet.instance);
            // Unity destroys components at the end of the frame, so frames must run before the
            // replacement is added.
            UnityHost.RunSeconds(0.1f);
            main.AddComponent<ZNet>();
            Say("Left the world and joined again.");
        }

        // As the settings window does: the entry's value is set through ConfigEntryBase.BoxedValue.
        private void Set(string key, string value)
        {
            ConfigFile config = BepInEx.Bootstrap.Chainloader.PluginInfos[Dismemberment.Plugin.Guid].Instance.Config;
            // Entries match on key alone across all sections; if two sections share a key, the
            // first one Keys lists wins.
            ConfigEntryBase entry = config.Keys.Where(d => d.Key == key).Select(d => config[d]).FirstOrDefault();
            if (entry == null)
            {
                Say("No setting " + key + ".");
                return;
            }
            // The text is parsed to the entry's type, and the echo reads the value back from the
            // entry.
            entry.SetSerializedValue(value);
            Say(entry.Definition.Section + "." + key + " = " + entry.GetSerializedValue());
        }
    }
}
