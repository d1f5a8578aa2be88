/*
 * Shows an IMGUI window that starts, ends and switches enemy possessions and toggles the two
 * cheats, all through OmniPossessionManager's static state and methods. Update flips showPanel
 * when F8 is pressed and swaps the cursor state. OnGUI draws the window only while showPanel is
 * set, and DrawWindow builds its contents again on every GUI event. The enemy buttons come from
 * scanning the scene for each registered enemy type. A click makes a new controller from the
 * dictionary, and any current possession is exited first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RepoOmniPossession
{
    // 控制台面板：F8 打开/关闭
    // Lists the level's enemies that have a controller, and offers exit, possess last and the two cheats.
    public class OmniUIManager : MonoBehaviour
    {
        // F8 is read by no controller (they use W A S D E Q R F C, Space, Shift, Ctrl and both mouse buttons).
        public const KeyCode ToggleKey = KeyCode.F8;

        // Enemy component → its controller. Gnome, Robe, Runner and HeadController are patched but have none.
        private static readonly Dictionary<Type, Func<IPossessedController>> Controllers = new Dictionary<Type, Func<IPossessedController>>
        {
            { typeof(EnemyAnimal), () => new AnimalController() },
            { typeof(EnemyBang), () => new BangController() },
            { typeof(EnemyBeamer), () => new BeamerController() },
            { typeof(EnemyBirthdayBoy), () => new BirthdayBoyController() },
            { typeof(EnemyBombThrower), () => new BombThrowerController() },
            { typeof(EnemyBowtie), () => new BowtieController() },
            { typeof(EnemyDuck), () => new DuckController() },
            { typeof(EnemyElsa), () => new ElsaController() },
            { typeof(EnemyFloater), () => new FloaterController() },
            { typeof(EnemyHeadGrabber), () => new HeadGrabberController() },
            { typeof(EnemyHeartHugger), () => new HeartHuggerController() },
            { typeof(EnemyHidden), () => new HiddenController() },
            { typeof(EnemyHunter), () => new HunterController() },
            { typeof(EnemyOogly), () => new OoglyController() },
            { typeof(EnemyShadow), () => new ShadowController() },
            { typeof(EnemySlowMouth), () => new SlowMouthController() },
            { typeof(EnemySlowWalker), () => new SlowWalkerController() },
            { typeof(EnemySnatcher), () => new SnatcherController() },
            { typeof(EnemySpinny), () => new SpinnyController() },
            { typeof(EnemyTick), () => new TickController() },
            { typeof(EnemyTricycle), () => new TricycleController() },
            { typeof(EnemyTumbler), () => new TumblerController() },
            { typeof(EnemyUpscream), () => new UpscreamController() },
            { typeof(EnemyValuableThrower), () => new ValuableThrowerController() },
        };

        /// <summary>
        /// Starts false, so the first F8 press opens the panel and saves the cursor state before
        /// any close can restore it.
        /// </summary>
        private bool showPanel = false;
        /// <summary>
        /// GUILayout.Window returns the rectangle after any drag, and OnGUI stores it back here, so
        /// the window keeps its moved position while it stays closed and is reopened.
        /// </summary>
        private Rect windowRect = new Rect(20f, 20f, 320f, 520f);
        /// <summary>
        /// Kept between calls because BeginScrollView takes the last offset and returns the new
        /// one.
        /// </summary>
        private Vector2 scroll;
        /// <summary>
        /// Only written when the panel opens. They are read only when it closes, and opening always
        /// comes first, so they never hold unset values when restored.
        /// </summary>
        private CursorLockMode previousLockState;
        private bool previousCursorVisible;

        private void Update()
        {
            // GetKeyDown is true only on the frame the key goes down, so holding F8 toggles once.
            if (!Input.GetKeyDown(ToggleKey)) return;
            showPanel = !showPanel;
            if (showPanel)
            {
                // The panel frees the cursor while open and gives back the previous state when closed.
                previousLockState = Cursor.lockState;
                previousCursorVisible = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = previousLockState;
                Cursor.visible = previousCursorVisible;
            }
        }

        /// <summary>
        /// Unity may call OnGUI several times a frame, once per GUI event. The early return means
        /// no window exists while the panel is closed.
        /// </summary>
        private void OnGUI()
        {
            if (!showPanel) return;
            // The fixed id lets IMGUI recognise the same window on every call. DrawWindow is the
            // callback that fills it.
            windowRect = GUILayout.Window(0x4F4D4E49, windowRect, DrawWindow, "Repo Omni Possession");
        }

        private void DrawWindow(int id)
        {
            if (OmniPossessionManager.IsPossessed)
            {
                // Unity's == treats a destroyed object as null, so a possessed enemy that is gone
                // shows "-" rather than throwing.
                GUILayout.Label("Possessing: " + (OmniPossessionManager.CurrentEnemyObject != null ? OmniPossessionManager.CurrentEnemyObject.name : "-"));
                if (GUILayout.Button("Exit possession"))
                {
                    OmniPossessionManager.ExitPossession();
                }
            }
            else
            {
                GUILayout.Label("Not possessing");
                GameObject last = OmniPossessionManager.LastEnemyObject;
                // Because of the short-circuit, GUILayout.Button runs only when the last enemy is
                // still active and a controller type was recorded, so otherwise no button is drawn
                // at all. The button call must stay last in this chain.
                if (last != null && last.activeInHierarchy && OmniPossessionManager.LastControllerType != null
                    && GUILayout.Button("Possess last: " + last.name))
                {
                    // A fresh controller of the same type; every controller has a parameterless constructor.
                    OmniPossessionManager.EnterPossession(last, (IPossessedController)Activator.CreateInstance(OmniPossessionManager.LastControllerType));
                }
            }

            // Toggle returns the possibly clicked value. The setter runs only when that value
            // differs from the current one, so a click gives exactly one SetGodmode call, for
            // example false to true, and not one call per GUI event.
            bool god = GUILayout.Toggle(OmniPossessionManager.IsGodmodeEnabled, "Godmode");
            if (god != OmniPossessionManager.IsGodmodeEnabled) OmniPossessionManager.SetGodmode(god);
            bool noTumble = GUILayout.Toggle(OmniPossessionManager.IsNoTumbleEnabled, "No tumble");
            if (noTumble != OmniPossessionManager.IsNoTumbleEnabled) OmniPossessionManager.SetNoTumble(noTumble);

            GUILayout.Label("Enemies:");
            // Must be paired with EndScrollView below, or IMGUI's layout groups are left
            // unbalanced.
            scroll = GUILayout.BeginScrollView(scroll);
            // The list is rebuilt on every GUI event by one scene search per registered type.
            // Enemies that spawn or despawn therefore appear or vanish at once, and the cost grows
            // with the number of types times the number of events.
            foreach (var pair in Controllers)
            {
                // The keys are all component types, so every returned object casts to Component.
                // Only enemies whose type is a key get a button.
                foreach (Component enemy in FindObjectsOfType(pair.Key))
                {
                    // Button is true only for the click event, so the other events just draw the
                    // label.
                    if (!GUILayout.Button("Possess " + enemy.gameObject.name)) continue;
                    // Ending the current possession first means a new one never starts while
                    // another is still active.
                    if (OmniPossessionManager.IsPossessed) OmniPossessionManager.ExitPossession();
                    // The factory makes a new controller for each click, so no controller instance
                    // is shared between possessions.
                    OmniPossessionManager.EnterPossession(enemy.gameObject, pair.Value());
                }
            }
            GUILayout.EndScrollView();
            // Called after all controls, so the buttons still take their clicks and any other part
            // of the window drags it.
            GUI.DragWindow();
        }
    }
}
