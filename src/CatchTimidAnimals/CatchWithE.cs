/*
 * Lets the local player catch certain animals by pressing E. After each player Update, a Harmony
 * postfix checks the key and a cooldown, flattens the aim direction onto the ground plane, and
 * picks the nearest catchable living entity in a strip ahead. That entity is removed from the
 * world, a sound is sent over the network and played locally, and a tooltip names the catch. A
 * reward item from the entity class's CatchReward property, or from a built-in class table, goes
 * into the bag. IsCatchable and ResolveRewardItem check those two sources in the same order.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CatchTimidAnimals
{
    [HarmonyPatch(typeof(EntityPlayerLocal), "Update")]
    public class CatchWithE
    {
        /// <summary>
        /// Maps entity class names to reward item names; it is consulted only when the class has no
        /// CatchReward property, and its keys are the classes catchable without one.
        /// </summary>
        private static readonly Dictionary<string,string> DefaultRewards = new Dictionary<string,string> {
            { "animalWildRabbit",  "tameRabbit" },
            { "animalWildChicken", "tameChicken" },
        };

        private const float CatchRange = 3.2f;
        private const float CapsuleRadiusXZ = 1.2f; // how wide the swing capsule is horizontally
        /// <summary>
        /// Static, so it persists across calls; it is set only after a successful catch, so
        /// pressing E with nothing in range starts no cooldown.
        /// </summary>
        private static float _nextCatchTime = 0f;
        private const float CooldownSec = 0.3f;

        static void Postfix(EntityPlayerLocal __instance)
        {
            if (!Input.GetKeyDown(KeyCode.E)) return;
            if (Time.time < _nextCatchTime) return;

            var world = GameManager.Instance?.World;
            if (world == null) return;

            // Use camera forward if available, else player facing
            Transform aimSource = Camera.main != null ? Camera.main.transform : __instance.transform;
            Vector3 fwd = aimSource.forward;
            // Looking straight up or down leaves almost no horizontal forward component, so this
            // falls back to the player's facing, then to world forward if that is also flat.
            fwd.y = 0f; if (fwd.sqrMagnitude < 0.0001f) { fwd = __instance.transform.forward; fwd.y = 0f; }
            fwd = fwd.sqrMagnitude > 0.0001f ? fwd.normalized : Vector3.forward;

            Vector3 origin = __instance.position;
            // The flat copy drives the side and forward test; the full position centres the query
            // box, so the only vertical limit is the box's 6-unit height, 3 above and below.
            Vector3 originXZ = origin; originXZ.y = 0f;

            // find nearest catchable entity within capsule on world XZ
            EntityAlive target = FindCatchTargetCapsuleXZ(world, origin, originXZ, fwd, CatchRange, CapsuleRadiusXZ);
            if (target == null) return;

            // pick reward
            string rewardName = ResolveRewardItem(target);

            // sfx
            PlayCatchSfx(GameManager.Instance, __instance, target.position, target.EntityClass?.entityClassName);

            // remove entity
            world.RemoveEntity(target.entityId, EnumRemoveEntityReason.Unloaded);

            // give item
            if (!string.IsNullOrEmpty(rewardName))
            {
                // The entity is already removed by here, so an empty or unknown reward name adds
                // nothing to the bag.
                ItemValue itemVal = ItemClass.GetItem(rewardName, false);
                // An item type of 0 is treated as no item and skipped.
                if (itemVal != null && itemVal.type != 0)
                    __instance.bag.AddItem(new ItemStack(itemVal, 1));
            }

            // HUD
            string pretty = PrettyName(target);
            GameManager.ShowTooltip(__instance, $"You caught a {pretty}!", false, false, 0f);
            _nextCatchTime = Time.time + CooldownSec;
        }

        // ---- helpers ----

        static EntityAlive FindCatchTargetCapsuleXZ(World world, Vector3 origin, Vector3 originXZ, Vector3 fwdXZ, float range, float radius)
        {
            // Build a box centered along forward for broad-phase query
            Vector3 boxCenter = origin + new Vector3(fwdXZ.x, 0, fwdXZ.z) * (range * 0.5f);
            // Box is centred half the range ahead; with range 3.2 and radius 1.2 it spans 5.6 × 6
            // × 5.6, so it holds the capsule in any aim direction, and only pre-filters, the
            // capsule test below decides.
            Bounds box = new Bounds(boxCenter, new Vector3(range + radius * 2f, 6f, range + radius * 2f));

            List<Entity> candidates = new List<Entity>();
            world.GetEntitiesInBounds(typeof(EntityAlive), box, candidates);

            EntityAlive best = null;
            float bestAlong = float.MaxValue;

            foreach (var e in candidates)
            {
                var ea = e as EntityAlive;
                if (ea == null || ea.IsDead()) continue;
                if (!IsCatchable(ea)) continue;

                Vector3 posXZ = ea.position; posXZ.y = 0f;

                // project onto forward axis
                Vector3 toXZ = posXZ - originXZ;
                float along = Vector3.Dot(toXZ, fwdXZ);            // distance along ray
                if (along < 0f || along > range) continue;          // behind or beyond

                Vector3 closestPointOnAxis = originXZ + fwdXZ * along;
                // Example with forward (0,0,1): an animal 2 ahead and 1 to the side has along 2
                // and lateral squared 1, under 1.2 squared (1.44), so it qualifies. The shape
                // tested is a flat rectangle 3.2 long and 2.4 wide, with no rounded ends.
                float distLatSqr = (posXZ - closestPointOnAxis).sqrMagnitude;
                if (distLatSqr > radius * radius) continue;         // too far to the side

                // The winner is the nearest by forward distance, not by straight-line distance;
                // strict less-than keeps the first of equal candidates.
                if (along < bestAlong)
                {
                    bestAlong = along;
                    best = ea;
                }
            }
            return best;
        }

        static bool IsCatchable(EntityAlive ea)
        {
            var ec = ea.EntityClass;
            if (ec == null) return false;

            // A CatchReward property makes any class catchable, even one outside the default
            // table.
            if (ec.Properties != null && ec.Properties.Contains("CatchReward"))
                return true;

            string cls = ec.entityClassName;
            return !string.IsNullOrEmpty(cls) && DefaultRewards.ContainsKey(cls);
        }

        static string ResolveRewardItem(EntityAlive ea)
        {
            var ec = ea.EntityClass;
            if (ec == null) return null;

            // The property takes priority over the table, and its value is returned as is, even if
            // empty.
            if (ec.Properties != null && ec.Properties.Contains("CatchReward"))
                return ec.Properties.GetString("CatchReward");

            string cls = ec.entityClassName;
            if (!string.IsNullOrEmpty(cls) && DefaultRewards.TryGetValue(cls, out var item))
                return item;

            return null;
        }

        static string PrettyName(EntityAlive ea)
        {
            var cls = ea.EntityClass?.entityClassName;
            if (cls == "animalWildRabbit") return "Rabbit";
            if (cls == "animalWildChicken") return "Chicken";
            // Classes caught only through a CatchReward property show as Animal.
            return "Animal";
        }

        static void PlayCatchSfx(GameManager gm, EntityPlayerLocal player, Vector3 pos, string cls)
        {
            if (gm == null || player == null) return;

            // Unknown classes default to the chicken sound.
            string preferred = (cls == "animalWildChicken") ? "chickenpain"
                            : (cls == "animalWildRabbit")  ? "rabbitpain"
                            : "chickenpain";

            string[] candidates = new[] { preferred, "chickenpain", "ui_craft_complete" };

            int entityId = player.entityId;
            var pkg = NetPackageManager.GetPackage<NetPackageSoundAtPosition>()
                                        .Setup(pos, candidates[0], AudioRolloffMode.Linear, 40, entityId);
            ConnectionManager.Instance.SendToClientsOrServer(pkg);

            // Local confirm (try in order)
            foreach (var s in candidates)
            {
                // Plays locally, stopping at the first name that doesn't throw; an exception moves
                // on to the next fallback, and if all throw, no local sound plays.
                try { gm.PlaySoundAtPositionClient(pos, s, AudioRolloffMode.Linear, 40); break; }
                catch { continue; }
            }
        }
    }
}
