/*
 * Lets only the first start of the program run: a named mutex tells it apart, and a later start
 * signals a named auto-reset event and shuts down. The first start keeps a background thread
 * waiting on that event, raising OnSingleInstanceWakeUp once per signal, then applies the saved
 * language and shows the main window. SetLanguage swaps the merged string dictionary at any time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

using ElmeZa.UI.Driver;

namespace ElmeZa.UI
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        private const string InstanceName = "ElmeZa.UI.SingleInstance";

        /// <summary>
        /// Raised on a worker thread when a second start of the program asks this one to show.
        /// </summary>
        public static event Action OnSingleInstanceWakeUp;

        private Mutex _instanceMutex;
        private EventWaitHandle _wakeUpEvent;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // isFirst is true only when this call created the mutex; a later start gets false.
            _instanceMutex = new Mutex(true, InstanceName, out bool isFirst);
            _wakeUpEvent = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".WakeUp");
            if (!isFirst)
            {
                _wakeUpEvent.Set();
                Shutdown();
                return;
            }

            var wakeUpThread = new Thread(() =>
            {
                // WaitOne returns true on each signal, so the loop never ends; IsBackground lets
                // the process exit anyway.
                while (_wakeUpEvent.WaitOne())
                {
                    OnSingleInstanceWakeUp?.Invoke();
                }
            });
            wakeUpThread.IsBackground = true;
            wakeUpThread.Start();

            SetLanguage(DriverInstance.getInstance().LoadLanguage());

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Swaps the merged string dictionary for the one of language (en-US or zh-TW).
        /// </summary>
        public static void SetLanguage(string language)
        {
            var dictionaries = Current.Resources.MergedDictionaries;
            var strings = dictionaries.FirstOrDefault(x => x.Source != null && x.Source.OriginalString.Contains("/Lang/"));
            // The new dictionary loads before the old one is removed, and its path contains
            // "/Lang/", so the next call finds it.
            var replacement = new ResourceDictionary { Source = new Uri($"Resources/Lang/{language}.xaml", UriKind.Relative) };
            if (strings != null)
            {
                dictionaries.Remove(strings);
            }
            dictionaries.Add(replacement);
        }
    }
}
