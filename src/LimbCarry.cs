using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Carrying: the local player picks up a severed limb lying in the world and holds it in the hand.
    /// The owner's stance is forced to the torch stance, or a two-handed stance for a long limb, while
    /// it is carried; letting go restores the normal stance. Throw = the engine "throw_bomb" gesture,
    /// waiting on its impact frame, then letting go along the camera's aim.
    /// </summary>
    internal static class LimbCarry
    {
        internal static bool Enabled
        {
            get
            {
                // Config entries that are not yet bound read as disabled.
                return DmConfig.Enabled != null && DmConfig.Enabled.Value
                    && DmConfig.EnableCarrying != null && DmConfig.EnableCarrying.Value;
            }
        }

        internal static bool IsCarrying
        { get { return phase != Phase.None; } }

        /// <summary>The owner is still carrying, or the attack button is still held from the throw.</summary>
        internal static bool BlocksAttacks
        { get { return phase != Phase.None || waitAttackRelease; } }

        private const float AttachDelay = 0.2f;  // the reach gesture: nothing reparents until the hand is at the limb
        private const float ReleaseDelay = 0.51f; // the gesture's impact frame
        internal const float TwoHandedLength = 1.1f; // a limb this long needs both hands to wield

        private enum Phase { None, Reaching, Holding, Throwing }

        private static Phase phase;
        private static Player owner;
        private static ZSyncAnimation ownerAnim;
        private static SeveredLimb held;
        private static LimbIdentity heldIdentity; // kept while carrying, so a lost limb can be rebuilt
        // Whether the carried limb needs both hands to wield. Decided at pick-up, from its own length.
        private static bool twoHanded;
        /// <summary>
        /// Time the current Reaching or Throwing phase began.
        /// </summary>
        private static float phaseStart;
        private static bool waitAttackRelease;
        private static bool recovered;
        /// <summary>
        /// -1 means no stance is forced.
        /// </summary>
        internal static int ForcedState = -1;
        // Set when PickUp refused.
        internal static string LastRefusal = "";
        private static string heldText = "";
        private static bool keysBroken;
        private const int TorchState = 5;    // torch-in-hand: right arm out, left arm lowered
        private const int FeasterState = 16; // a 2-hand stance, arms out and level

        internal static bool IsCarrierAnimator(ZSyncAnimation anim)
        { return ReferenceEquals(anim, ownerAnim); }

        internal static bool IsCarrier(Humanoid humanoid)
        {
            return phase != Phase.None && humanoid == owner;
        }

        internal static string Describe()
        {
            if (phase == Phase.None || held == null) return "nothing";
            return held.DisplayName + " (" + phase.ToString().ToLowerInvariant()
                + (twoHanded ? ", two hands" : ", right hand") + ", key " + held.Key + ")";
        }

        // ---- entry ----

        /// <summary>E or the pick-up key on a limb lying in the world.</summary>
        internal static bool PickUp(Player player, SeveredLimb limb, bool playReach, string via)
        {
            LastRefusal = "";
            if (!Enabled) return Refuse("carrying is off (8 - Carrying, EnableCarrying)");
            if (player == null || limb == null || player != Player.m_localPlayer) return Refuse("not the local player");
            if (phase == Phase.Reaching || phase == Phase.Throwing) return Refuse("busy " + phase.ToString().ToLowerInvariant());
            if (!LimbProps.IsWorldLimb(limb.gameObject)) return Refuse("that limb is not lying in the world");
            // The first reason found is the one reported. Guard's checks come first.
            var refused = Guard(player) ?? (player.InAttack() || player.InDodge() ? "attacking" : null)
                ?? ((player.InMinorAction() || Reflect.UseItemTime(player) > 0f) ? "eating or busy" : null);
            if (refused != null) return Refuse(refused);
            if (Compat.IsLocalPlayerDragging())
            {
                player.Message(MessageHud.MessageType.Center, "Let go of the body first", 0, null, false);
                return Refuse("dragging a carcass (The Dead Remain)");
            }

            bool wasTied;
            // Nothing about the carry has changed yet, so a refusal here leaves any limb already
            // held in the hand.
            if (!LimbProps.Detach(limb.gameObject, out wasTied))
                return Refuse("that limb is not lying in the world");

            // A tied limb that could not be untied is rebuilt fresh in its place.
            bool reborn = false;
            if (wasTied && !Compat.UntieFromDeadRemain(limb.gameObject))
            {
                // The fresh copy takes the old limb's place, and then limb points at it for
                // everything after this.
                var again = LimbProps.Rebuild(LimbIdentity.Of(limb, false));
                if (again != null)
                {
                    again.transform.SetPositionAndRotation(limb.transform.position, limb.transform.rotation);
                    UnityEngine.Object.Destroy(limb.gameObject);
                    limb = again;
                    reborn = true;
                }
            }

            if (phase == Phase.Holding) Release(DropVelocity(player), Vector3.zero, "swap");

            LimbProps.PrepareForHand(limb);

            owner = player;
            // Must be set before SetStance, which skips the animator while ownerAnim is null.
            ownerAnim = player.GetComponent<ZSyncAnimation>();
            held = limb;
            // WorldLength counts the root scale. A rebuilt limb of Length 0.6 at Scale 2 is 1.2,
            // so it takes two hands. The same limb not rebuilt is 0.6, so it takes one.
            twoHanded = DmConfig.CarryHeavyLimbsTwoHanded.Value && limb.WorldLength >= TwoHandedLength;
            heldIdentity = LimbIdentity.Of(limb, twoHanded);
            heldText = heldIdentity.Format();
            phase = Phase.Reaching;
            phaseStart = Time.time;
            recovered = false;
            SetStance(twoHanded ? FeasterState : TorchState);
            player.HideHandItems(false, false);
            CarrySync.WriteHold(player, heldText);
            if (playReach) PlayReach(player, limb.gameObject); // the hand reaches for the limb before the grip closes

            if (Plugin.LogEvents)
                Plugin.Event("pickup " + limb.DisplayName + " key=" + limb.Key + " via=" + via
                    + " hands=" + (twoHanded ? 2 : 1) + " length=" + limb.WorldLength.ToString("0.00", CultureInfo.InvariantCulture)
                    + " mass=" + limb.Mass.ToString("0.0", CultureInfo.InvariantCulture) + " tied=" + wasTied + (reborn ? " rebuilt" : ""));
            return true;
        }

        private static bool Refuse(string why)
        {
            LastRefusal = why;
            if (Plugin.LogEvents) Plugin.Event("pickup-refused " + why);
            return false;
        }

        private static string Guard(Player player)
        {
            if (player.IsDead()) return "dead";
            if (player.IsSwimming()) return "swimming";
            if (player.IsAttached()) return "attached";
            if (player.InPlaceMode()) return "building";
            if (player.IsTeleporting()) return "teleporting";
            return null;
        }

        // ---- tick ----

        internal static void Tick()
        {
            try
            {
                var player = Player.m_localPlayer;
                // A changed or missing local player ends the carry without a drop or a network
                // write, and the limb is destroyed.
                if (phase != Phase.None && (player == null || player != owner))
                { Abandon("player gone"); return; }

                // Left gripping after the throw: Attack is polled straight, so holding it would fling
                // the limb again every frame the animation is still winding up.
                if (waitAttackRelease && !ZInput.GetButton("Attack") && !ZInput.GetButton("JoyAttack"))
                    waitAttackRelease = false;

                if (player == null) return;

                if (phase != Phase.None) TickCarry(player);
                if (!keysBroken) HandleKeys(player);
            }
            catch (Exception e)
            {
                // Once. Tick runs every frame.
                Plugin.LogOnce("carry-tick", "Dismemberment: carrying threw (" + e.GetType().Name + ": " + e.Message
                    + "); the limb is dropped.\n" + e.StackTrace);
                SafeAbandon();
            }
        }

        private static void TickCarry(Player player)
        {
            if (!Enabled) { Drop("disabled"); return; }
            // An object Unity has destroyed also compares equal to null here. Recover gets one try
            // per pick-up.
            if (held == null && !Recover(player)) { End("limb lost"); return; }
            var broken = Guard(player);
            if (broken != null) { Drop(broken); return; }

            // Every frame, so the stance holds.
            if (ownerAnim != null && ForcedState >= 0)
            {
                // Written as both float and int, every frame.
                ownerAnim.SetFloat(CarryHooks.StatefHash, ForcedState);
                ownerAnim.SetInt(CarryHooks.StateiHash, ForcedState);
            }

            // The hand reaches the limb 0.2 s after pick-up.
            if (phase == Phase.Reaching && Time.time - phaseStart >= AttachDelay) { Attach(player); return; }
            // Measured from StartThrow: the limb leaves at 0.51 s.
            if (phase == Phase.Throwing && Time.time - phaseStart >= ReleaseDelay) { ReleaseThrow(player); }
        }

        internal static void LateTick()
        {
            // While reaching, the limb is left where it lies.
            if ((phase != Phase.Holding && phase != Phase.Throwing) || held == null || owner == null) return;
            try { CarryPose.Apply(held, owner, twoHanded, Time.deltaTime); }
            catch (Exception e)
            { Plugin.LogOnce("carry-pose", "Dismemberment: posing the carried limb threw (" + e.Message + ")."); }
        }

        private static void HandleKeys(Player player)
        {
            if (!Enabled) return;
            // Use only drops while holding. The pick-up key counts in any phase.
            bool gamepadUse = phase == Phase.Holding && (ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse"));
            bool pickKey = KeyDown(DmConfig.PickUpKey.Value);
            if (!gamepadUse && !pickKey) return;
            // Checked only on a key frame, so the reflection call does not run every frame.
            if (!TakesInput(player) || Hud.InRadial()) return;

            var hover = player.GetHoverObject();

            if (pickKey)
            {
                var under = hover != null ? hover.GetComponentInParent<SeveredLimb>() : null;
                // Picking up while holding goes through PickUp's swap. If PickUp refuses, the held
                // limb stays in hand.
                if (under != null) { PickUp(player, under, true, "key"); return; }
                if (phase == Phase.Holding) Drop("key");
                return;
            }

            // Use with nothing interactable under the cursor drops the limb.
            if (hover == null || hover.GetComponentInParent<Interactable>() == null) Drop("use");
        }

        private static bool KeyDown(KeyboardShortcut shortcut)
        {
            try
            {
                var main = shortcut.MainKey;
                if (main == KeyCode.None) return false;
                // The fallback takes the main key with its modifiers held, whatever else is down.
                // With no modifiers the main key alone counts.
                if (shortcut.IsDown()) return true;
                if (!Input.GetKeyDown(main)) return false;
                foreach (var modifier in shortcut.Modifiers)
                    if (!Input.GetKey(modifier)) return false;
                return true;
            }
            catch (Exception e)
            {
                // Permanent for the session. HandleKeys stops running entirely, which also ends
                // the gamepad Use drop.
                keysBroken = true;
                Plugin.LogOnce("carry-key", "Dismemberment: reading PickUpKey threw (" + e.Message + "); only E picks up limbs now.");
                return false;
            }
        }

        // ---- the hand bone ----

        private static void Attach(Player player)
        {
            if (!CarryPose.Attach(held, player)) { Drop("no hand"); return; }
            phase = Phase.Holding;
            // Posed at once with zero elapsed time, so the limb is never a frame out of the hand.
            CarryPose.Apply(held, player, twoHanded, 0f);
            if (Plugin.LogEvents) Plugin.Event("carry " + held.DisplayName + " key=" + held.Key + " hands=" + (twoHanded ? 2 : 1));
        }

        /// <summary>The limb in hand is gone. One rebuild, from its kept identity.</summary>
        private static bool Recover(Player player)
        {
            // Marked before the attempt, so a failed rebuild is not retried every frame.
            if (recovered || heldIdentity == null) return false;
            recovered = true;
            var limb = LimbProps.Rebuild(heldIdentity);
            if (limb == null) return false;

            LimbProps.PrepareForHand(limb);
            held = limb;
            if (!CarryPose.Attach(limb, player))
            { UnityEngine.Object.Destroy(limb.gameObject); held = null; return false; }

            // It is already in the hand, so the reach is skipped.
            if (phase == Phase.Reaching) phase = Phase.Holding;
            if (Plugin.LogEvents) Plugin.Event("carry-recovered " + limb.DisplayName + " key=" + limb.Key);
            return true;
        }

        // ---- the throw ----

        /// <summary>The player swung at something while holding a limb: throw it.</summary>
        internal static bool OnAttack(Humanoid attacker, bool secondary)
        {
            // Returns false only when a gate blocks. It returns true both when there is nothing to
            // throw and when the throw has started.
            if (secondary || phase != Phase.Holding) return true;
            // The same gates an attack would meet.
            if (attacker.InAttack() || attacker.InDodge() || !attacker.CanMove()
                || attacker.IsKnockedBack() || attacker.IsStaggering() || attacker.InMinorAction())
                return false;
            StartThrow();
            return true;
        }

        /// <summary>Plays the engine's bomb-throw gesture; the limb is let go at its impact frame.</summary>
        internal static bool StartThrow()
        {
            if (phase != Phase.Holding || owner == null || ownerAnim == null || held == null) return false;
            ownerAnim.SetTrigger("throw_bomb");
            phase = Phase.Throwing;
            phaseStart = Time.time;
            // Held until both attack buttons are released, so the press that threw cannot also
            // swing.
            waitAttackRelease = true;
            if (Plugin.LogEvents) Plugin.Event("throw-start " + held.DisplayName + " key=" + held.Key);
            return true;
        }

        private static void ReleaseThrow(Player player)
        {
            var cam = Utils.GetMainCamera();
            // The way the cursor points, a touch up, so it lands where it looks instead of at the boots.
            var aim = ((cam != null ? cam.transform.forward : player.transform.forward) + Vector3.up * 0.15f).normalized;
            // Mass 4 gives a bump of 2. With ThrowSpeed 10 and two hands, that is 10 / 2 * 0.6 = 3
            // along the aim, with a spin of 5 around the player's right. A mass of 1 or less gets
            // no bump.
            float massBump = Mathf.Sqrt(Mathf.Max(1f, held.Mass));
            float strength = DmConfig.ThrowSpeed.Value / massBump * (twoHanded ? TwoHandedThrow : 1f);
            Vector3 spin = player.transform.right * (10f / massBump); // tumbling
            // The thrower's own velocity is added, so a running throw carries on.
            Release(aim * strength + player.GetVelocity(), spin, "throw");
        }

        // ---- ending ----

        private const float TwoHandedThrow = 0.6f; // a heavy limb picks up less speed from the same wind-up

        /// <summary>Put the limb down where the hand is. Ordinary physics from there.</summary>
        internal static void Drop(string reason)
        {
            if (phase == Phase.None) return;
            Release(owner != null ? DropVelocity(owner) : Vector3.zero, Vector3.zero, reason);
        }

        /// <summary>A gentle set-down push, carried along by a vehicle underfoot if there is one.</summary>
        private static Vector3 DropVelocity(Player player)
        {
            var setDown = player.transform.forward * 0.4f;
            // With no limb, a point 1 m above the player's origin.
            var at = held != null ? held.transform.position : player.transform.position + Vector3.up;
            var body = LimbProps.VehicleUnder(at);
            if (body != null) return body.GetPointVelocity(at) + setDown;
            // Running at 6 m/s gives 3 m/s plus 0.4 forward. On a vehicle, the deck's point
            // velocity replaces that half.
            return player.GetVelocity() * 0.5f + setDown;
        }

        /// <summary>Let go of the limb and tell the other clients where it went.</summary>
        private static void Release(Vector3 velocity, Vector3 spin, string reason)
        {
            // Read these before ClearCarry nulls them. The hold is cleared on the network before
            // WriteThrow is sent.
            var player = owner;
            var limb = held;
            var heldKey = heldText;
            ClearCarry(player);
            // With no limb the carry is still cleared.
            if (limb == null) return;

            Vector3 pos = limb.transform.position;
            Quaternion rot = limb.transform.rotation;
            LimbProps.Give(limb, pos, rot, velocity, spin);
            if (player != null) CarrySync.WriteThrow(player, heldKey, pos, rot, velocity, spin);
            if (Plugin.LogEvents)
            {
                bool isThrow = reason == "throw";
                Plugin.Event((isThrow ? "throw " : "drop ") + limb.DisplayName + " key=" + limb.Key
                    + (isThrow ? "" : " reason=" + reason) + " speed=" + velocity.magnitude.ToString("0.0", CultureInfo.InvariantCulture));
            }
        }

        private static void End(string reason)
        {
            ClearCarry(owner);
            if (Plugin.LogEvents) Plugin.Event("carry-end reason=" + reason);
        }

        /// <summary>A limb that cannot be held any more is destroyed, not left at the player's feet.</summary>
        internal static void Discard(string reason)
        {
            if (phase == Phase.None) return;
            // Taken before End nulls held.
            var limb = held;
            End(reason);
            if (limb != null) UnityEngine.Object.Destroy(limb.gameObject);
        }

        private static void ClearCarry(Player player)
        {
            // ClearCarry runs SetStance(-1) before nulling owner, because the normal stance is
            // restored only while owner is set. It leaves waitAttackRelease alone, so after a
            // throw attacks stay blocked until the button comes up.
            phase = Phase.None;
            held = null;
            heldIdentity = null;
            heldText = "";
            twoHanded = false;
            SetStance(-1);
            if (player != null) CarrySync.WriteHold(player, "");
            owner = null;
            ownerAnim = null;
        }

        /// <summary>
        /// Teardown that needs nothing from the player. ForcedState is cleared directly, so no
        /// stance restore runs and no hold is written.
        /// </summary>
        private static void Abandon(string reason)
        {
            var limb = held;
            phase = Phase.None;
            held = null;
            heldIdentity = null;
            heldText = "";
            twoHanded = false;
            ForcedState = -1;
            owner = null;
            ownerAnim = null;
            waitAttackRelease = false;
            if (limb != null) UnityEngine.Object.Destroy(limb.gameObject);
            if (Plugin.LogEvents) Plugin.Event("carry-end reason=" + reason);
        }

        private static void SafeAbandon()
        {
            // Try an orderly drop first. If that throws as well, tear everything down and destroy
            // the limb.
            try { if (phase != Phase.None) Drop("error"); }
            catch (Exception) { Abandon("error"); }
        }

        /// <summary>World reset.</summary>
        internal static void Reset()
        {
            Abandon("world reset");
        }

        // ---- stance ----

        /// <summary>Hold a pose for as long as the limb is carried; -1 ends it and asks the animator to
        /// set up the normal stance again.</summary>
        private static void SetStance(int state)
        {
            // Restore only after a forced stance. -1 over -1 does nothing. A state set with no
            // animator is still recorded.
            int was = ForcedState;
            ForcedState = state;
            if (state >= 0)
            {
                if (ownerAnim == null) return;
                ownerAnim.SetFloat(CarryHooks.StatefHash, state); // shows immediately
                ownerAnim.SetInt(CarryHooks.StateiHash, state);
                return;
            }
            if (was >= 0 && owner != null)
            {
                Bind();
                Invoke(setupAnimationState, owner, null, "SetupAnimationState");
            }
        }

        private static MethodInfo setupAnimationState;
        private static MethodInfo doInteractAnimation;
        private static MethodInfo takeInput;
        /// <summary>
        /// Shared argument array. PlayReach resets it to null so it holds no reference to the
        /// target.
        /// </summary>
        private static readonly object[] OneArg = new object[1];
        private static bool bound;

        private static void PlayReach(Player player, GameObject target)
        {
            Bind();
            OneArg[0] = target;
            Invoke(doInteractAnimation, player, OneArg, "DoInteractAnimation");
            OneArg[0] = null;
        }

        /// <summary>False while a chat window, console or text field holds the keyboard.</summary>
        private static bool TakesInput(Player player)
        {
            Bind();
            if (takeInput == null) return !Console.IsVisible();
            // Any result that is not a bool reads as false.
            try { var taken = takeInput.Invoke(player, null); return taken is bool && (bool)taken; }
            catch (Exception e)
            {
                Plugin.LogOnce("carry-takeinput", "Dismemberment: Player.TakeInput threw (" + e.Message + ").");
                // From now on only the console check is used.
                takeInput = null;
                return !Console.IsVisible();
            }
        }

        /// <summary>Optional by design: Valheim changes these methods between builds, and none of them is
        /// worth this mod going down over.</summary>
        private static void Invoke(MethodInfo method, object instance, object[] args, string name)
        {
            if (method == null) return;
            try { method.Invoke(instance, args); }
            catch (Exception e)
            {
                // A reflected call wraps the thrown exception, so the inner one carries the
                // message.
                var inner = e.InnerException ?? e;
                Plugin.LogOnce("carry-invoke-" + name, "Dismemberment: " + name + " threw (" + inner.Message + ").");
            }
        }

        private static void Bind()
        {
            if (bound) return;
            // Set first, so the lookup runs once even when methods are missing.
            bound = true;
            setupAnimationState = AccessTools.Method(typeof(Humanoid), "SetupAnimationState", Type.EmptyTypes);
            doInteractAnimation = AccessTools.Method(typeof(Humanoid), "DoInteractAnimation", new[] { typeof(GameObject) });
            takeInput = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
            if (setupAnimationState == null || doInteractAnimation == null || takeInput == null)
                Plugin.LogOnce("carry-bind", "Dismemberment: a Humanoid/Player method carrying uses is missing in "
                    + "this Valheim build (stance restore, reach gesture or input check); carrying still works without it.");
        }
    }
}
