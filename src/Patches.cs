/*
 * Hooks the game's player, camera, pause, state and time-control methods with Harmony so the rap
 * battle, pose editor and mic menu can react to them. Apply registers each hook through Patch,
 * which looks up the target by name and logs any failure, so one missing game method does not stop
 * the others from being patched. The postfixes abort or close the open screens on respawn, aim the
 * camera, reapply the freeze after unpause and keep the cursor. The time-control prefixes suppress
 * hit stops and slowdowns while any of the three is open.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace RapBattle
{
    internal static class Patches
    {
        /// <summary>
        /// Each call is independent because Patch catches its own errors, so the order here only
        /// sets the order in which failures are logged.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            Postfix(harmony, typeof(NewMovement), "Start", "PlayerStart");
            Postfix(harmony, typeof(NewMovement), "Respawn", "PlayerRespawn");
            Postfix(harmony, typeof(CameraController), "LateUpdate", "CameraLate");
            Postfix(harmony, typeof(OptionsManager), "UnPause", "UnPause");
            Postfix(harmony, typeof(GameStateManager), "EvaluateState", "AfterEvaluateState");
            // Game code must not stop or slow time during a rap battle, the
            // pose maker or the mic menu. Just skip those calls.
            Prefix(harmony, typeof(TimeController), "HitStop", "NotDuringBattle");
            Prefix(harmony, typeof(TimeController), "TrueStop", "NotDuringBattle");
            Prefix(harmony, typeof(TimeController), "SlowDown", "NotDuringBattle");
        }

        /// <summary>
        /// The handler is named by string and resolved on Patches by HarmonyMethod, so renaming a
        /// handler method silently breaks its hook unless the string changes with it.
        /// </summary>
        private static void Postfix(Harmony harmony, Type type, string method, string patch)
        {
            Patch(harmony, type, method, null, patch);
        }

        private static void Prefix(Harmony harmony, Type type, string method, string patch)
        {
            Patch(harmony, type, method, patch, null);
        }

        private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix)
        {
            try
            {
                // AccessTools.Method returns null rather than throwing when no method has that
                // name; the explicit throw sends that case to the same log line as any other patch
                // error.
                MethodInfo target = AccessTools.Method(type, method);
                if (target == null)
                    throw new MissingMethodException(type.Name, method);
                harmony.Patch(target,
                    prefix != null ? new HarmonyMethod(typeof(Patches), prefix) : null,
                    postfix != null ? new HarmonyMethod(typeof(Patches), postfix) : null);
            }
            catch (Exception e)
            {
                // The error is logged and not rethrown, so the plugin keeps loading with just this
                // hook missing.
                RapBattlePlugin.Log.LogError("Could not patch " + type.Name + "." + method + ": " + e.Message);
            }
        }

        /// <summary>
        /// Harmony fills __instance by its parameter name with the NewMovement whose Start just
        /// ran.
        /// </summary>
        private static void PlayerStart(NewMovement __instance)
        {
            MicController.OnPlayerStart(__instance);
        }

        /// <summary>
        /// The battle is aborted first, then the editor and menu close, and MicController is told
        /// last, after all three are gone.
        /// </summary>
        private static void PlayerRespawn()
        {
            // Respawning mid-battle aborts it.
            if (RapBattle.Active != null)
                RapBattle.Active.Abort("checkpoint restart");
            // Same for the pose editor, and the mic menu.
            if (PoseEditor.Active != null)
                PoseEditor.Active.Close();
            if (MicMenu.Active != null)
                MicMenu.Active.Close();
            MicController.OnRespawn();
        }

        /// <summary>
        /// This runs after the game's own LateUpdate, so it overrides the camera placement for the
        /// frame; a battle takes precedence and the editor only drives the camera when no battle is
        /// active.
        /// </summary>
        private static void CameraLate(CameraController __instance)
        {
            if (RapBattle.Active != null)
                RapBattle.Active.ApplyCamera(__instance);
            else if (PoseEditor.Active != null)
                PoseEditor.Active.ApplyCamera();
        }

        /// <summary>
        /// Each of the three is checked on its own, so any combination that is open gets its freeze
        /// reapplied.
        /// </summary>
        private static void UnPause()
        {
            // Unpausing would restore the time scale. Push the freeze back.
            if (RapBattle.Active != null)
                RapBattle.Active.KeepFrozen();
            if (PoseEditor.Active != null)
                PoseEditor.Active.KeepFrozen();
            if (MicMenu.Active != null)
                MicMenu.Active.KeepFrozen();
        }

        /// <summary>
        /// As a postfix, this runs after the game has set the cursor for its new state and
        /// overrides that choice; PoseEditor.ForceCursor serves both the editor and the mic menu.
        /// </summary>
        private static void AfterEvaluateState()
        {
            if (PoseEditor.Active != null || MicMenu.Active != null)
            {
                // Unless the world freeze is paused, the editor and the mic menu keep the cursor so the player can click.
                if (!WorldFreeze.Paused)
                    PoseEditor.ForceCursor();
            }
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the original time call, which therefore runs
        /// only when no battle, pose editor or mic menu is active.
        /// </summary>
        private static bool NotDuringBattle()
        {
            return RapBattle.Active == null && PoseEditor.Active == null && MicMenu.Active == null;
        }
    }
}
