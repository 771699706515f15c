/*
 * Lets a player pick the lock of a door or chest with a picklock item, rolling the outcome on the
 * networked object and applying the result. A key press while hovering queues a five-second
 * action. When that action is about to finish within reach, Hack spends one picklock and sends the
 * computed chance and skill factor by RPC. RPC_Hack rolls, stores a hacked flag and timestamp in
 * the ZDO, answers the hacker and, on success, runs OnHacked, which the Door and Container patches
 * set to open the door or drop loot. After the configured block time, the owner's one-second
 * RefreshHacked clears the flag and calls OnReset.
 */
using System;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Hacking;

internal class Hackable : MonoBehaviour
{
    private const string HackedTimeKey = "Hacking_HackedTime";
    private const string HackedKey = "Hacking_Hacked";
    private const string RpcHack = "Hacking_HackRpc";
    private const string RpcHackResponse = "Hacking_HackResponseRpc";
    /// <summary>
    /// Custom action type tag; StartHacking and the action-queue patch recognise hacking actions by
    /// it and by HackingActionData.
    /// </summary>
    private const Player.MinorActionData.ActionType HackingAction = (Player.MinorActionData.ActionType)100;

    /// <summary>
    /// Reused by GetHoverText, which clears it on each call, instead of a new builder per call.
    /// </summary>
    private StringBuilder _builder = new();
    /// <summary>
    /// Set by the Door and Container patches; receives the hacker's skill factor and the sender's
    /// peer uid.
    /// </summary>
    public Action<float, long> OnHacked;
    public Action OnReset;

    private ZNetView _view;
    private Piece _piece;
    private float _lastHackingStartedTime;
    private EffectList _successEffect;

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _piece = GetComponent<Piece>();

        // RPCs and the refresh timer are only set up for a valid network view; otherwise the
        // component stays inert.
        if (_view == null || !_view.IsValid())
            return;

        _view.Register<float, float>(RpcHack, RPC_Hack);
        _view.Register<bool>(RpcHackResponse, RPC_HackResponse);

        // Checks once a second; RefreshHacked itself acts only on the owner.
        InvokeRepeating(nameof(RefreshHacked), 1, 1);

        // Built in code from two prefabs looked up in ZNetScene, and played on the hacker's side
        // when an attempt succeeds.
        _successEffect = new()
        {
            m_effectPrefabs = new EffectList.EffectData[]
            {
                new()
                {
                    m_prefab = ZNetScene.instance.GetPrefab("vfx_bowl_AddItem"),
                    m_enabled = true,
                    m_variant = -1
                },
                new()
                {
                    m_prefab = ZNetScene.instance.GetPrefab("sfx_lootspawn"),
                    m_enabled = true,
                    m_variant = -1
                }
            }
        };
    }

    /// <summary>
    /// Called by the action-queue patch as the hacking action ends. The picklock is spent before
    /// the roll, so a failed attempt still costs one; an object that is already hacked costs
    /// nothing.
    /// </summary>
    private void Hack(Player player)
    {
        if (IsHacked())
            return;

        if (!ConsumeOnePicklock(player))
            return;

        // The chance is computed on the hacker's side from their armor, skill and picklock, and
        // sent with the skill factor; the receiving side only rolls.
        _view.InvokeRPC(RpcHack, GetHackChance(player),
            player.GetSkillFactor(Plugin.HackingSkill));
    }

    /// <summary>
    /// uid is the sender's peer id, used to answer only that peer and, for doors, to find the
    /// hacker.
    /// </summary>
    private void RPC_Hack(long uid, float chance, float factor)
    {
        // A second hacker who arrives after the flag is set gets a failure answer here.
        if (IsHacked())
        {
            _view.InvokeRPC(uid, RpcHackResponse, false);
            return;
        }

        // Random.value lies in [0,1], so a chance of 1 always succeeds and 0.14 succeeds about one
        // time in seven.
        var hacked = UnityEngine.Random.value <= chance;
        
        // Both outcomes store the time and set the flag, so a failed roll also blocks further
        // attempts until RefreshHacked clears it after HackBlockTime.
        _view.GetZDO().Set(HackedTimeKey, (float)ZNet.instance.GetTimeSeconds());
        _view.GetZDO().Set(HackedKey, true);
        _view.InvokeRPC(uid, RpcHackResponse, hacked);
        
        if (hacked)
            OnHacked?.Invoke(factor, uid);
    }

    /// <summary>
    /// Runs on the hacker's client. Every attempt puts the player in combat and raises the skill: a
    /// success by IncreaseLevelSpeed times SuccessSkillMultiplier, a failure by IncreaseLevelSpeed
    /// alone.
    /// </summary>
    private void RPC_HackResponse(long uid, bool success)
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return;

        player.m_nview.InvokeRPC("EnterCombatRpc");
        Log.Info($"Hacked {this} - {success}");

        if (success)
        {
            _successEffect.Create(transform.position, transform.rotation);
            player.RaiseSkill(Plugin.HackingSkill,
                Plugin.Configuration.IncreaseLevelSpeed.Value * Plugin.Configuration.SuccessSkillMultiplier.Value);
            player.Message(MessageHud.MessageType.Center, "$hacking_hack_success");
            return;
        }

        player.RaiseSkill(Plugin.HackingSkill,
            Plugin.Configuration.IncreaseLevelSpeed.Value);
        player.Message(MessageHud.MessageType.Center, "$hacking_hack_fail");
    }

    /// <summary>
    /// The time is stored as a float of the network clock. It reads as 0 when it is missing or the
    /// view isn't valid, and the time since hacked is then the whole clock value.
    /// </summary>
    public double GetLastHackedTime()
    {
        if (_view == null || !_view.IsValid())
            return 0;

        return _view.GetZDO().GetFloat(HackedTimeKey, 0);
    }

    /// <summary>
    /// Reads the shared ZDO flag, so every client sees the same hacked state; this needs a valid
    /// view.
    /// </summary>
    public bool IsHacked()
    {
        return _view.GetZDO().GetBool(HackedKey, false);
    }

    /// <summary>
    /// Returns a 0..1 probability: picklock percent × weighted armor/skill mix × item percent ×
    /// shield factor. Example: picklock 50, armor factor 0.5 and skill factor 0.2 with equal
    /// weights give 0.35; with item chance 80 and no shield, 0.5 × 0.35 × 0.8 = 0.14.
    /// </summary>
    public float GetHackChance(Player player)
    {
        if (Player.m_debugMode)
            return 1;

        // Arguments run from max to min, so armor at or above ArmorThresholdMax gives 0 and armor
        // at or below ArmorThresholdMin gives 1; with max 40, min 10 and armor 25, the factor is
        // 0.5.
        var armorFactor = Mathf.InverseLerp(
            Plugin.Configuration.ArmorThresholdMax.Value,
            Plugin.Configuration.ArmorThresholdMin.Value,
            player.GetBodyArmor());
        var skillFactor = player.GetSkillFactor(Plugin.HackingSkill);

        // Weighted mean of the two factors; the weights only matter relative to each other.
        var totalWeight = Plugin.Configuration.HackingArmorWeight.Value + Plugin.Configuration.HackingSkillWeight.Value;
        var weightedFactors = (armorFactor *
                               Plugin.Configuration.HackingArmorWeight.Value
                               + skillFactor *
                               Plugin.Configuration.HackingSkillWeight.Value) / totalWeight;
        // Having the Staff_shield status effect multiplies the chance by ShieldChanceDebuff;
        // otherwise the factor is 1.
        var shieldChance = player.GetSEMan().HaveStatusEffect("Staff_shield")
            ? Plugin.Configuration.ShieldChanceDebuff.Value
            : 1;

        // Both chances are whole percents. GetItemChance looks at this object's prefab, so a
        // prefab with no custom entry and no WearNTear gives 0.
        return Plugin.GetPicklockChance(player.GetAmmoItem()) / 100f *
               weightedFactors *
               Plugin.GetItemChance(gameObject) / 100 * shieldChance;
    }

    /// <summary>
    /// Ignores presses within one second of the last start, on hacked objects and without
    /// picklocks. Any queued hacking action is dropped first so only one is pending. A five-second
    /// action is then queued that carries this component, so the queue patch knows what to hack.
    /// </summary>
    public void StartHacking(Player player)
    {
        if (Time.time - _lastHackingStartedTime < 1f || IsHacked() || !HasPicklocks(player))
            return;
        
        _lastHackingStartedTime = Time.time;
        player.m_actionQueue.RemoveAll(a => a.m_type == HackingAction);
        player.m_actionQueue.Add(new HackingActionData
        {
            m_animation = "equipping",
            m_duration = 5f,
            m_type = HackingAction,
            m_progressText = "$hacking_progress " + _piece.m_name,
            hackable = this
        });
    }

    private void RefreshHacked()
    {
        // Only the owner writes the reset, so it happens once per object rather than on every
        // client. OnReset runs before the flag is cleared.
        if (_view == null || !_view.IsValid() || !_view.IsOwner())
            return;
        
        if(IsHacked() && GetTimeSinceHacked() > Plugin.Configuration.HackBlockTime.Value)
        {
            OnReset?.Invoke();
            _view.GetZDO().Set(HackedKey, false);
            Log.Debug($"Reset {this}");
        }
    }

    private double GetTimeSinceHacked()
    {
        double current = ZNet.instance.GetTimeSeconds();
        double last = GetLastHackedTime();
        
        return current - last;
    }

    /// <summary>
    /// havePrivateAreaAccess comes from the hover patch; players with access see no prompt. A
    /// hacked object shows the remaining block time, clamped at 0.
    /// </summary>
    public string GetHoverText(bool havePrivateAreaAccess)
    {
        _builder.Clear();

        if (IsHacked())
        {
            var time = Plugin.Configuration.HackBlockTime.Value - GetTimeSinceHacked();
            if (time < 0)
                time = 0;
            
            _builder.Append(
                $"\n$hacking_hacked_time_left: <color=yellow>{Helper.FormatTime(TimeSpan.FromSeconds(time))}</color>");
        }
        else if (!havePrivateAreaAccess && HasPicklocks(Player.m_localPlayer))
        {
            _builder.Append($"\n[<color=yellow>{Plugin.Configuration.HackKey.Value}</color>] $hacking_hack");
            // The :p format shows the 0..1 chance as a percentage, e.g. 0.14 as about 14%.
            _builder.Append($"\n$hacking_hack_chance: <color=yellow>{GetHackChance(Player.m_localPlayer):p}</color>");
        }

        // The $ tokens are resolved through the game's localization.
        return Localization.instance.Localize(_builder.ToString());
    }

    /// <summary>
    /// Removes one of the item in the ammo slot, which is the one HasPicklocks checked.
    /// </summary>
    private bool ConsumeOnePicklock(Player player)
    {
        if (HasPicklocks(player))
        {
            player.GetInventory().RemoveItem(player.GetAmmoItem(), 1);
            player.ShowRemovedMessage(player.GetAmmoItem(), 1);
            return true;
        }

        return false;
    }

    /// <summary>
    /// A picklock is an ammo-slot item whose shared name is a key in Plugin._chances and which is
    /// still in the inventory.
    /// </summary>
    private static bool HasPicklocks(Player player)
    {
        return Plugin.IsPicklock(player.GetAmmoItem()) && player.GetInventory().ContainsItem(player.GetAmmoItem());
    }

    /// <summary>
    /// Queue entry that remembers its target, so Hack can be called on it when the timer runs out.
    /// </summary>
    private class HackingActionData : Player.MinorActionData
    {
        public Hackable hackable;
    }

    [HarmonyPatch]
    private static class Patches
    {
        /// <summary>
        /// Finalizer on Player.Update: for the owning, input-taking player, pressing the hack key
        /// while hovering starts hacking on the first Hackable up the hierarchy, if any.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void Player_Update(Player __instance)
        {
            if (__instance.m_nview != null && __instance.m_nview.IsValid() && __instance.m_nview.IsOwner() &&
                __instance.TakeInput() && __instance.GetHoverObject() != null &&
                UnityEngine.Input.GetKeyDown(Plugin.Configuration.HackKey.Value))
            {
                __instance.GetHoverObject().GetComponentInParent<Hackable>()?.StartHacking(__instance);
            }
        }

        /// <summary>
        /// Fires Hack on the frame the head hacking action's time would pass its duration, and only
        /// if the player is still within interact distance in the horizontal plane. If the player
        /// has moved out of reach, Hack isn't called and no picklock is spent.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateActionQueue))]
        [HarmonyPrefix]
        private static void Player_UpdateActionQueue(Player __instance, float dt)
        {
            if (__instance.m_actionQueuePause > 0 ||
                __instance.InAttack() ||
                __instance.m_actionQueue.Count == 0)
                return;

            var action = __instance.m_actionQueue[0];

            if (action is not HackingActionData hackingAction)
                return;

            if (action.m_time + dt > action.m_duration && hackingAction.hackable != null &&
                Utils.DistanceXZ(hackingAction.hackable.transform.position, __instance.transform.position) <
                __instance.m_maxInteractDistance)
                hackingAction.hackable.Hack(__instance);
        }

        /// <summary>
        /// Finalizer on both hover texts; appends the hacking lines, with PrivateArea access at the
        /// object's position deciding whether the prompt shows.
        /// </summary>
        [HarmonyPatch(typeof(Door), nameof(Door.GetHoverText))]
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyFinalizer]
        private static void GetHoverText(Component __instance, ref string __result)
        {
            if (__instance.TryGetComponent<Hackable>(out var hackable))
            {
                var haveOwnership = PrivateArea.CheckAccess(__instance.transform.position);
                __result += "\n" + hackable.GetHoverText(haveOwnership);
            }
        }

        [HarmonyPatch(typeof(Door), nameof(Door.Awake))]
        [HarmonyFinalizer]
        private static void Door_Awake(Door __instance)
        {
            // Every door gets a Hackable.
            var hackable = __instance.gameObject.AddComponent<Hackable>();
            // On success, the door opens toward the direction from door to hacker; the hacker is
            // found by matching uid with the owner of a player's ZDO.
            hackable.OnHacked = (factor, uid) =>
            {
                var doorPos = __instance.transform.position;
                var hackerPos = Player.GetAllPlayers().Find(p => p.m_nview.GetZDO().GetOwner() == uid).transform.position;
                var direction = (hackerPos - doorPos).normalized;
                
                __instance.Open(direction);
            };
            
            // A nonzero ZDO "state" is read as the door standing open, and Open is then called on
            // it with a zero direction when the block time ends.
            hackable.OnReset = () => 
            {
                if(__instance.m_nview.GetZDO().GetInt("state", 0) != 0)
                    __instance.Open(Vector3.zero);
            };
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static void Container_Awake(Container __instance)
        {
            // Containers under a Ship, Vagon or PrivateArea, and those with m_checkGuardStone off,
            // get no Hackable.
            if (__instance.GetComponentInParent<Ship>() != null ||
                __instance.GetComponentInParent<Vagon>() != null ||
                __instance.GetComponentInParent<PrivateArea>() != null ||
                !__instance.m_checkGuardStone)
                return;

            var hackable = __instance.gameObject.AddComponent<Hackable>();
            // factor is the hacker's skill factor sent with the RPC. Lerp sets the upper bound of
            // draws: MaxItemsFromChest 5 and factor 0.5 give 3. The float amount from
            // Random.Range(1, 3) then sets the loop count, e.g. 2.4 runs three times.
            hackable.OnHacked = (factor, _) =>
            {
                var uniqueItems =
                    Mathf.Lerp(1, Plugin.Configuration.MaxItemsFromChest.Value, factor);
                var amount = UnityEngine.Random.Range(1, uniqueItems);

                for (var i = 0; i < amount; i++)
                {
                    // Stops early once the chest is empty.
                    if (__instance.GetInventory().NrOfItems() == 0)
                        break;

                    var item = __instance.GetInventory().GetAllItems().GetRandom();
                    // Takes at most MaxStackFromChest of the stack and never less than 1: a stack
                    // of 20 with 0.25 gives 5, and the int Range's exclusive upper bound makes the
                    // take 1 to 5.
                    var maxItemsTaken = Mathf.Max(1, (int)(item.m_stack * Plugin.Configuration.MaxStackFromChest.Value));
                    var amountTaken = UnityEngine.Random.Range(1, maxItemsTaken + 1);
                    
                    __instance.GetInventory().RemoveItem(item, amountTaken);
                    // Loot is dropped above the chest rather than put into the hacker's inventory.
                    ItemDrop.DropItem(item, amountTaken,
                        __instance.transform.position + Vector3.up, Quaternion.identity);
                }

                // Persists the changed inventory.
                __instance.Save();
            };
        }
    }
}
