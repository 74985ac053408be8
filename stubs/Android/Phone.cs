// The stand-in phone that the stand-in Android library runs on: its data folder, SDK level, granted
// permissions, the answer to the next permission prompt, what it showed, and its main thread's queue.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Webkit;

namespace AndroidStandIn
{
    public static class Phone
    {
        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        internal static readonly XElement Manifest = XElement.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml"));
        internal static Thread MainThread;

        /// <summary>Every line that the phone showed: toasts, dialogs, prompts, the page, the orientation, downloads.</summary>
        public static readonly ConcurrentQueue<string> Screen = new ConcurrentQueue<string>();
        public static string Data;
        public static int Sdk = 28;
        /// <summary>How the next permission prompt is answered; null leaves it to <see cref="Prompt"/>.</summary>
        public static bool? Answer;
        public static Action<bool> Prompt;
        public static AlertDialog.Builder Dialog;
        public static Activity Activity;
        public static WebView Web;

        internal static string PermissionsFile => Path.Combine(Data, "permissions");

        /// <summary>Makes the activity marked MainLauncher, with <paramref name="data"/> as the phone's folder, and creates it on the main thread.</summary>
        public static void Launch(string data)
        {
            Data = Directory.CreateDirectory(data).FullName;
            while (queue.TryTake(out _)) { }
            Screen.Clear();
            Dialog = null;
            Prompt = null;
            var launcher = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == typeof(Phone).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Activity = (Activity)Activator.CreateInstance(launcher);
            Post(() => Activity.OnCreate(null));
        }

        public static void Post(Action action) => queue.Add(action);

        /// <summary>Runs the main thread here until <paramref name="done"/> holds (true) or the seconds pass (false).</summary>
        public static bool RunUntil(Func<bool> done, double seconds = 10)
        {
            MainThread = Thread.CurrentThread;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done())
            {
                if (queue.TryTake(out Action action, 50))
                {
                    action();
                }
                else if (clock.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
            }
            return true;
        }

        public static void Print(string line)
        {
            Screen.Enqueue(line);
            Console.WriteLine(line);
        }

        /// <summary>Clicks the button of the dialog showing: closes it and runs the button's handler on the main thread.</summary>
        public static bool Click(string label)
        {
            var dialog = Dialog;
            if (dialog == null || !dialog.Buttons.TryGetValue(label, out EventHandler handler))
            {
                return false;
            }
            Dialog = null;
            Post(() => handler(dialog, EventArgs.Empty));
            return true;
        }

        /// <summary>Destroys the activity.</summary>
        public static void Back() => Activity.OnDestroy();

        internal static bool Granted(string permission) => File.Exists(PermissionsFile) && File.ReadAllLines(PermissionsFile).Contains(permission);
    }
}
