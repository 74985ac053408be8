/*
 * Renders the shared HybridWebView through an Android WebView and lets page script call into C#.
 * When an element is attached, the renderer registers a JSBridge as "JS2CS" and loads the
 * element's Uri from the app assets. Its JavascriptWebViewClient injects a global InvokeCS
 * function after each page load. JSBridge forwards each message to the element and also acts on a
 * few command strings itself, clearing cache folders or switching screen orientation. JSMethode
 * offers the two orientation calls as a separate exported object.
 */
using Android.Content;
using Android.Webkit;
using Java.Interop;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(BVDeviceMonitor.HybridWebView), typeof(BVDeviceMonitor.Droid.HybridWebViewRenderer))]

namespace BVDeviceMonitor.Droid
{
    public class HybridWebViewRenderer : WebViewRenderer
    {
        /// <summary>
        /// Defines InvokeCS in the page as a thin wrapper around the injected JS2CS object.
        /// </summary>
        const string JavascriptFunction = "function InvokeCS(data){JS2CS.invokeAction(data);}";
        public Context _context;
        public HybridWebViewRenderer(Context context) : base(context)
        {
            _context = context;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            // Detaching the old element removes the bridge, so the page can no longer call into
            // it.
            if (e.OldElement != null)
            {
                Control.RemoveJavascriptInterface("JS2CS");
                ((HybridWebView)e.OldElement).Cleanup();
            }

            if (e.NewElement != null)
            {
                // The "javascript:" prefix makes the client evaluate the function definition as
                // script.
                Control.SetWebViewClient(new JavascriptWebViewClient(this, $"javascript: {JavascriptFunction}"));
                Control.AddJavascriptInterface(new JSBridge(this), "JS2CS");
                Control.LoadUrl($"file:///android_asset/{((HybridWebView)Element).Uri}");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The current element is cleaned up only when managed resources are being disposed.
            if (disposing)
            {
                ((HybridWebView)Element).Cleanup();
            }

            base.Dispose(disposing);
        }
    }

    public class JavascriptWebViewClient : FormsWebViewClient
    {
        string _javascript;

        public JavascriptWebViewClient(HybridWebViewRenderer renderer, string javascript) : base(renderer)
        {
            _javascript = javascript;
        }

        public override void OnPageFinished(Android.Webkit.WebView view, string url)
        {

            base.OnPageFinished(view, url);
            // Runs after every page finish so InvokeCS exists on each newly loaded page; the null
            // callback ignores the result.
            view.EvaluateJavascript(_javascript, null);
        }
    }
    /// <summary>
    /// 供页面脚本调用的桥接对象
    /// </summary>
    public class JSBridge : Java.Lang.Object
    {
        /// <summary>
        /// Held weakly so the bridge kept by the WebView does not keep the renderer alive; calls
        /// made after it is collected are dropped.
        /// </summary>
        readonly WeakReference<HybridWebViewRenderer> hybridWebViewRenderer;
        Android.App.Activity activity;
        /// <summary>
        /// Parameterless form used outside the WebView, such as for clearing caches; without a
        /// renderer, InvokeAction does nothing.
        /// </summary>
        public JSBridge()
        {
            // Captures the activity that is current at construction, and all later calls act on
            // that activity.
            activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
        }
        public JSBridge(HybridWebViewRenderer hybridRenderer)
        {
            activity = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            hybridWebViewRenderer = new WeakReference<HybridWebViewRenderer>(hybridRenderer);
        }
        [JavascriptInterface]
        [Export("invokeAction")]
        public void InvokeAction(string data)
        {
            HybridWebViewRenderer hybridRenderer;

            // Script calls arrive on a WebView background thread, not the UI thread.
            if (hybridWebViewRenderer != null && hybridWebViewRenderer.TryGetTarget(out hybridRenderer))
            {
                ((HybridWebView)hybridRenderer.Element).InvokeAction(data);

                // The element always gets the raw string first. These exact strings also trigger a
                // native action, and any other value only reaches the element.
                switch (data)
                {
                    case "ClearCache":
                        ClearCache();
                        break;
                    case "Landscape":
                        Landscape();
                        break;
                    case "Portrait":
                        Portrait();
                        break;
                    default:

                        break;
                }

            }
        }
        /// <summary>
        /// 设置横屏
        /// </summary>
        public void Landscape()
        {
            activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;

        }
        /// <summary>
        /// 设置竖屏
        /// </summary>
        public void Portrait()
        {
            activity.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;

        }

        /// <summary>
        /// 清理所有数据
        /// </summary>
        public void ClearAllData()
        {
            // ClearApplicationUserData wipes all of the app's data and kills the app.
            Android.App.ActivityManager am = (Android.App.ActivityManager)
                                activity.GetSystemService(Context.ActivityService);
            am.ClearApplicationUserData();

        }
        /// <summary>
        /// 清缓存数据
        /// </summary>
        public void ClearCache()
        {
            //清除指定文件夹中的文件
            Java.IO.File externalCacheDir = this.activity.ExternalCacheDir;
            // The external cache can be null when shared storage is unavailable, so it is then
            // skipped.
            if (externalCacheDir != null)
            foreach (var d in externalCacheDir.ListFiles())
            {
                if (d.IsDirectory)
                {
                    DeleteDir(d.AbsolutePath);
                }
                if (d.IsFile)
                {
                    DeleteFile(d.AbsolutePath);
                }

            }
            // Only the contents are removed; both cache directories themselves remain.
            foreach (var d in this.activity.CacheDir.ListFiles())
            {
                if (d.IsDirectory)
                {
                    DeleteDir(d.AbsolutePath);
                }
                if (d.IsFile)
                {
                    DeleteFile(d.AbsolutePath);
                }

            }
        }
        /// <summary>
        /// 删除指定文件夹和文件
        /// </summary>
        /// <param name="path"></param>
        void DeleteDir(string path)
        {
            // Deletes depth first, with files, then subfolders, then the emptied folder, because
            // DirectoryInfo.Delete without recursion fails on a non-empty folder.
            if (System.IO.Directory.Exists(path))
            {
                System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
                foreach (var file in dir.GetFiles())
                {
                    DeleteFile(file.FullName);
                }
                foreach (var subDir in dir.GetDirectories())
                {
                    DeleteDir(subDir.FullName);
                }
                dir.Delete();
            }
        }
        /// <summary>
        /// 删除指定文件
        /// </summary>
        /// <param name="path"></param>
        void DeleteFile(string path)
        {
            System.IO.File.Delete(path);
        }
    }




    /// <summary>
    /// Standalone script interface exposing Landscape and Portrait under their own names; it keeps
    /// a strong reference to the given activity.
    /// </summary>
    internal class JSMethode : Java.Lang.Object
    {
        private Android.App.Activity context;

        public JSMethode(Android.App.Activity context)
        {
            this.context = context;
        }
        [JavascriptInterface, Export]
        public void Landscape()
        {
            context.RequestedOrientation = Android.Content.PM.ScreenOrientation.Landscape;
        }
        [JavascriptInterface, Export]
        public void Portrait()
        {
            context.RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
        }
    }
}
