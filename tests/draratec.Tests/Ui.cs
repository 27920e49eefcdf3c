/*
 * Helpers that run test steps on the Xamarin.Forms main thread and poll until the UI reaches a
 * wanted state. Top resolves the visible page, which WaitForPage, Exit and the tests build on.
 * Descendants walks the logical tree so Button and Tap can find a control by its text. Answer
 * installs handlers on the Forms test hooks for alerts and prompts, and Exit and Home reset them
 * before acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace draratec.Tests
{
    /// <summary>
    /// What a person does on the screen, done on the main loop.
    /// </summary>
    public static class Ui
    {
        public static Task<T> On<T>(Func<T> func) => Device.InvokeOnMainThreadAsync(func);

        public static Task On(Action action) => Device.InvokeOnMainThreadAsync(action);

        /// <summary>
        /// The page on top: the last modal page, else the main page's current page.
        /// </summary>
        public static Page Top()
        {
            var app = Application.Current;
            var modals = app.NavigationProxy.ModalStack;
            // With a modal stack [A, B] this picks B; a NavigationPage is then unwrapped to its
            // current page.
            Page page = modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
            return (page as NavigationPage)?.CurrentPage ?? page;
        }

        public static async Task WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // The condition runs on the main thread and is checked before the deadline, so it is
            // evaluated at least once even with seconds = 0; the timeout is thrown only after a
            // failed check past the deadline.
            while (!await On(condition))
            {
                if (DateTime.UtcNow > end)
                    throw new TimeoutException("condition not met in " + seconds + " s");
                await Task.Delay(50);
            }
        }

        public static async Task<T> WaitForPage<T>(int seconds = 15) where T : Page
        {
            await WaitUntil(() => Top() is T, seconds);
            return (T)await On(() => Top());
        }

        public static IEnumerable<Element> Descendants(Element element)
        {
            // Depth-first and pre-order: each child is yielded before its own descendants.
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (Element descendant in Descendants(child))
                    yield return descendant;
            }
        }

        public static T Named<T>(Element page, string name) => page.FindByName<T>(name);

        /// <summary>
        /// Single throws when no button, or more than one, has that exact text.
        /// </summary>
        public static Button Button(Element page, string text) => Descendants(page).OfType<Button>().Single(b => b.Text == text);

        public static Task Tap(Element page, string text) => On(() => Button(page, text).SendClicked());

        public static Task Back(Page page) => On(() => page.SendBackButtonPressed());

        /// <summary>
        /// Answers alerts and prompts by title; others get the platform's default answer.
        /// </summary>
        public static void Answer(Dictionary<string, bool> alerts, Func<PromptArguments, string> prompt = null)
        {
            // Titles missing from the dictionary fall back to the default answer.
            Forms.AnswerAlert = a => alerts.TryGetValue(a.Title, out bool accept) ? accept : Forms.DefaultAlertAnswer(a);
            Forms.AnswerPrompt = prompt ?? Forms.DefaultPromptAnswer;
        }

        /// <summary>
        /// Back on a game, answered Yes, to HomePage.
        /// </summary>
        public static async Task Exit(Page game)
        {
            Answer(new Dictionary<string, bool> { { "Exit", true } });
            await Back(game);
            await WaitForPage<Pages.HomePage>();
        }

        public static async Task Home(Dictionary<string, bool> alerts = null)
        {
            Answer(alerts ?? new Dictionary<string, bool>());
            // Replacing MainPage with a new NavigationPage drops any navigation history left from
            // earlier steps.
            await On(() => Application.Current.MainPage = new NavigationPage(new Pages.HomePage()));
        }
    }
}
