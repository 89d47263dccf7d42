/*
 * Drives a pause menu whose pages are built through an injected open callback, an injected close
 * callback and a widget helper. Every page opens through Show, which saves the scale preference,
 * pauses the session, records the page and passes Back as the panel's back action. Resume undoes
 * the pause. Refresh is called from outside and keeps the menu in step with the session's Paused
 * flag, which other code may change. Choosing Exit ends on a page with every button hidden, then
 * stops the controller and quits once the frame has rendered.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FactoryPrototype
{
    /// <summary>
    /// Pause and confirmation surface. It freezes only the runtime session and
    /// never serializes progress.
    /// </summary>
    public sealed class SessionMenu
    {
        /// <summary>
        /// Ended is a final page: Back ignores it and Quit hides every button on it.
        /// </summary>
        public enum Page { Closed, Pause, Options, Restart, Exit, Ended }
        public Page Current { get; private set; }
        readonly PrototypeController game;
        readonly HudWidgets ui;
        readonly HudScale scale;
        /// <summary>
        /// Takes a page title and a back action and returns the content container that each page
        /// fills with widgets.
        /// </summary>
        readonly Func<string, Action, RectTransform> open;
        readonly Action close;
        /// <summary>
        /// Replaced each time the Options page opens; Refresh writes to it only while that page is
        /// current.
        /// </summary>
        TextMeshProUGUI scaleLabel;
        public SessionMenu(PrototypeController game, HudWidgets ui, HudScale scale, Func<string, Action, RectTransform> open, Action close)
        { this.game = game; this.ui = ui; this.scale = scale; this.open = open; this.close = close; }

        public void Refresh()
        {
            // Each branch runs when the pause flag and the page disagree, for example when another
            // caller unpauses the session while a page is open.
            if (game.Session.Paused && Current == Page.Closed)
            {
                ShowPause();
            }
            else if (!game.Session.Paused && Current != Page.Closed)
            {
                close();
            }
            if (Current == Page.Options && scaleLabel)
            {
                // Example: preferred 125 with effective 110 adds the second line, because 110 <
                // 124.5; a gap of half a point or less counts as equal.
                scaleLabel.text = $"UI scale  {scale.PreferredPercent}%" +
                                  (scale.EffectivePercent < scale.PreferredPercent - 0.5f
                                      ? $"\nWindow limit: {scale.EffectivePercent:0}% · preference retained"
                                      : "");
            }
        }
        /// <summary>
        /// This is the only place Current goes back to Closed; it also persists the scale.
        /// </summary>
        public void Closed() { scale.Save(); Current = Page.Closed; }
        public void Toggle()
        {
            if (game.Session.Paused) { Resume(); return; }
            ShowPause();
        }
        /// <summary>
        /// When the menu is Closed this opens the pause page; on Ended it does nothing, so that
        /// page cannot be left.
        /// </summary>
        public void Back()
        {
            if (Current == Page.Pause) { Resume(); return; }
            if (Current != Page.Ended) { ShowPause(); }
        }
        /// <summary>
        /// Current keeps its page until Closed runs.
        /// </summary>
        void Resume()
        {
            scale.Save();
            game.Session.Paused = false;
            close();
        }
        RectTransform Show(Page page, string title)
        {
            // Saving here persists any previewed scale whenever the user moves between pages.
            scale.Save();
            game.Session.Paused = true;
            Current = page;
            return open(title, Back);
        }
        public void ShowPause()
        {
            var c = Show(Page.Pause, "pause");
            ui.Paragraph(c, "SESSION PAUSED\nFactory and expedition are frozen. There is no disk save.", 66f);
            ui.Row(c, "Resume", Resume, 36f);
            ui.Row(c, "Options", ShowOptions, 36f);
            ui.Row(c, "Restart", ShowRestart, 36f);
            ui.Row(c, "Exit", ShowExit, 36f);
        }

        void ShowOptions()
        {
            var c = Show(Page.Options, "options");
            scaleLabel = ui.Paragraph(c, "", 50f);
            var slider = ui.Box(c, "UI scale", Vector2.up, Vector2.up, Vector2.zero, new Vector2(618, 48),
                                Color.clear);
            slider.gameObject.AddComponent<LayoutElement>().preferredHeight = 48f;
            slider.gameObject.GetComponent<Image>().raycastTarget = true;
            ui.Box(slider, "Scale track", new Vector2(0f, .5f), new Vector2(0f, .5f), new Vector2(18f, 0f),
                   new Vector2(560f, 8f), new Color(.18f, .24f, .27f));
            var area = ui.Box(slider, "Scale handle area", Vector2.zero, Vector2.zero, new Vector2(18f, 6f), new Vector2(560f, 36f),
                              Color.clear);
            var handle = ui.Box(area, "Scale handle", new Vector2(0f, .5f), new Vector2(.5f, .5f), Vector2.zero,
                                new Vector2(24f, 0f), WorldView.Cyan);
            var scaler = slider.gameObject.AddComponent<UiScaleSlider>();
            scaler.Scale = scale;
            scaler.minValue = HudScale.MinimumPercent;
            scaler.maxValue = HudScale.MaximumPercent;
            scaler.wholeNumbers = true;
            scaler.handleRect = handle;
            scaler.targetGraphic = handle.GetComponent<Image>();
            // Set without notify, so opening the page does not trigger a preview.
            scaler.SetValueWithoutNotify(scale.PreferredPercent);
            // Each slider move only previews the scale; it is persisted by the next Save, on a
            // page change, Resume, Reset or Closed.
            scaler.onValueChanged.AddListener(v => scale.Preview(Mathf.RoundToInt(v)));
            slider.gameObject.AddComponent<HudFocus>();
            // Assigning value fires onValueChanged, which previews 100 %, and then the value is
            // saved.
            ui.Row(c, "Reset to 100%", () => { scaler.value = 100f; scale.Save(); }, 36f);
            ui.Row(c, "Back", ShowPause, 36f);
            // Gives the slider focus so keyboard or gamepad input adjusts it straight away.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(slider.gameObject);
            // Fills the new label now that scaleLabel exists and Current is Options.
            Refresh();
        }

        void ShowRestart()
        {
            var c = Show(Page.Restart, "restart");
            ui.Paragraph(c, "Discard this session?\nFactory, cargo, discoveries and upgrades will be lost.", 72f);
            ui.Row(c, "Restart session — discard progress", () => { Resume(); game.NewSession(); }, 36f);
            ui.Row(c, "Keep playing", ShowPause, 36f);
        }

        void ShowExit()
        {
            var c = Show(Page.Exit, "exit");
            ui.Paragraph(c, "Exit and discard this session?\nProgress is not saved. Factory, cargo, discoveries and upgrades will be lost.", 90f);
            if (Application.platform == RuntimePlatform.WebGLPlayer)
            {
                ui.Paragraph(c, "Exiting stops the game. This tab stays open; close it or reload to start again.", 66f);
            }
            ui.Row(c, "Exit and discard session", Quit, 36f);
            var cancel = ui.Row(c, "Cancel", ShowPause, 36f);
            // Cancel starts selected, so a stray confirm press keeps the session.
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(cancel.gameObject);
        }

        void Quit()
        {
            var c = Show(Page.Ended, "session ended");
            // Searches the content's parent, so buttons around the content are hidden as well as
            // the rows added to c.
            var buttons = c.parent.GetComponentsInChildren<Button>();
            foreach (var button in buttons) { button.gameObject.SetActive(false); }
            ui.Paragraph(c, "Game stopped.\n\nClose this tab or window. Reload to start a new session.", 120f);
            // Disabling the component does not stop its coroutines in Unity, so the quit coroutine
            // below still runs.
            game.enabled = false;
            game.StartCoroutine(QuitAfterFrame());
        }

        static IEnumerator QuitAfterFrame()
        {
            // Waiting for the end of the frame lets the "Game stopped" page render before
            // Application.Quit.
            yield return new WaitForEndOfFrame();
            Application.Quit();
        }
    }
}
