// Stand-in for Mono.Android, Mono.Android.Export and Android.Support.V4, not the real libraries:
// only the members that src/ calls, each doing what the phone does, on the stand-in phone (Phone.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Runtime;
using AndroidStandIn;
using Jint;
using Jint.Native;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : Context
    {
        ScreenOrientation orientation = ScreenOrientation.Unspecified;

        public ScreenOrientation RequestedOrientation
        {
            get { return orientation; }
            set { orientation = value; Phone.Print("[orientation] " + value); }
        }

        protected internal virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

        protected internal virtual void OnDestroy() { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }
    }

    public class ActivityManager : Java.Lang.Object
    {
        readonly Context context;

        internal ActivityManager(Context context) => this.context = context;

        public bool ClearApplicationUserData()
        {
            Directory.Delete(Path.Combine(Phone.Data, "data", context.PackageName), true);
            return true;
        }
    }

    public class AlertDialog
    {
        public class Builder
        {
            string title, message;
            internal readonly Dictionary<string, EventHandler> Buttons = new Dictionary<string, EventHandler>();

            public Builder(Context context) { }
            public void SetTitle(string title) => this.title = title;
            public void SetIcon(int iconId) { }
            public void SetMessage(string message) => this.message = message;
            public void SetNeutralButton(string text, EventHandler handler) => Buttons[text] = handler;
            public void SetNegativeButton(string text, EventHandler handler) => Buttons[text] = handler;

            public void Show()
            {
                Phone.Dialog = this;
                Phone.Print($"[dialog] {title}: {message}" + string.Concat(Buttons.Keys.Select(b => $" [{b}]")));
            }
        }
    }

    public enum DownloadVisibility { VisibleNotifyCompleted = 1 }

    public class DownloadManager : Java.Lang.Object
    {
        public const string ActionDownloadComplete = "android.intent.action.DOWNLOAD_COMPLETE";
        public const string ExtraDownloadId = "extra_download_id";
        public const string ColumnLocalUri = "local_uri";
        static readonly Dictionary<long, string> localUris = new Dictionary<long, string>();

        public class Request
        {
            internal readonly string Uri;
            internal string Destination;

            public Request(Android.Net.Uri uri)
            {
                if (!Regex.IsMatch(uri.ToString(), "^https?://", RegexOptions.IgnoreCase))
                {
                    throw new ArgumentException("Can only download HTTP/HTTPS URIs: " + uri);
                }
                Uri = uri.ToString();
            }

            public void SetDestinationUri(Android.Net.Uri uri) => Destination = new System.Uri(uri.ToString()).LocalPath;
            public void SetDestinationInExternalFilesDir(Context context, string dirType, string subPath) => Destination = Path.Combine(context.GetExternalFilesDir(dirType).AbsolutePath, subPath);
            public void SetNotificationVisibility(DownloadVisibility visibility) { }
            public void SetMimeType(string mimeType) { }
            public void SetTitle(string title) { }
            public void SetDescription(string description) { }
            public void SetVisibleInDownloadsUi(bool isVisible) { }
            public void AllowScanningByMediaScanner() { }
            public void SetAllowedOverRoaming(bool allowed) { }
        }

        public class Query
        {
            internal long[] Ids;

            public void SetFilterById(params long[] ids) => Ids = ids;
        }

        public long Enqueue(Request request)
        {
            long id = localUris.Count + 1;
            localUris[id] = "";
            Phone.Print($"[download] {request.Uri} -> {request.Destination}");
            Task.Run(async () =>
            {
                string localUri = "";
                try
                {
                    File.WriteAllBytes(request.Destination, await new HttpClient().GetByteArrayAsync(request.Uri));
                    localUri = "file://" + request.Destination;
                }
                catch (Exception e)
                {
                    Phone.Print("[download] failed: " + e.Message);
                }
                Phone.Post(() =>
                {
                    localUris[id] = localUri;
                    Context.Broadcast(new Intent(ActionDownloadComplete).PutExtra(ExtraDownloadId, id));
                });
            });
            return id;
        }

        public ICursor InvokeQuery(Query query)
        {
            var cursor = new MatrixCursor("_id", ColumnLocalUri);
            foreach (long id in query.Ids.Where(localUris.ContainsKey))
            {
                cursor.AddRow(id.ToString(), localUris[id]);
            }
            return cursor;
        }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 268435456 }

    public abstract class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string DownloadService = "download";
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context)> receivers = new List<(BroadcastReceiver, IntentFilter, Context)>();

        public string PackageName => (string)Phone.Manifest.Attribute("package");
        public PackageManager PackageManager => new PackageManager();
        public Java.IO.File ExternalCacheDir => Dir($"sdcard/Android/data/{PackageName}/cache");
        public Java.IO.File CacheDir => Dir($"data/{PackageName}/cache");

        public Java.IO.File GetExternalFilesDir(string type) => Dir($"sdcard/Android/data/{PackageName}/files/{type}");

        static Java.IO.File Dir(string path) => new Java.IO.File(Directory.CreateDirectory(Path.Combine(Phone.Data, path)).FullName);

        public Java.Lang.Object GetSystemService(string name) => name == DownloadService ? new DownloadManager() : name == ActivityService ? new ActivityManager(this) : null;

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter) => receivers.Add((receiver, filter, this));

        public void UnregisterReceiver(BroadcastReceiver receiver) => receivers.RemoveAll(r => r.Receiver == receiver);

        internal static void Broadcast(Intent intent)
        {
            foreach (var r in receivers.Where(r => r.Filter.Action == intent.Action).ToList())
            {
                r.Receiver.OnReceive(r.Context, intent);
            }
        }

        public void StartActivity(Intent intent) => Phone.Print($"[intent] {intent.Action} {intent.Data} {intent.Type} {intent.Flags}");
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly string Action;

        public IntentFilter(string action) => Action = action;
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionInstallPackage = "android.intent.action.INSTALL_PACKAGE";
        readonly Dictionary<string, long> extras = new Dictionary<string, long>();

        public Intent(string action) => Action = action;

        public string Action { get; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent PutExtra(string name, long value)
        {
            extras[name] = value;
            return this;
        }

        public long GetLongExtra(string name, long defaultValue) => extras.TryGetValue(name, out long value) ? value : defaultValue;

        public void SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
        }

        public void AddFlags(ActivityFlags flags) => Flags |= flags;
        public void SetFlags(ActivityFlags flags) => Flags = flags;
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 128, ScreenSize = 1024 }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1 }

    public enum Permission { Denied = -1, Granted = 0 }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public PackageInfo GetPackageInfo(string packageName, int flags) => new PackageInfo { VersionName = (string)Phone.Manifest.Attribute(XName.Get("versionName", "http://schemas.android.com/apk/res/android")) };
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        string GetString(int columnIndex);
        void Close();
    }

    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<string[]> rows = new List<string[]>();
        int position = -1;

        public MatrixCursor(params string[] columnNames) => columns = columnNames;

        public void AddRow(params string[] values) => rows.Add(values);
        public bool MoveToFirst() => (position = 0) < rows.Count;
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);
        public string GetString(int columnIndex) => rows[position][columnIndex];
        public void Close() { }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) => this.text = text;

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public override string ToString() => text;
    }
}

namespace Android.OS
{
    public class Bundle : Java.Lang.Object { }

    public static class Build
    {
        public static class VERSION
        {
            public static int SdkInt => Phone.Sdk;
        }
    }

    public static class Environment
    {
        public const string MediaMounted = "mounted";
        public const string DirectoryDownloads = "Download";
        public static string ExternalStorageState => MediaMounted;
    }

    public abstract class AsyncTask<TParams, TProgress, TResult> : Java.Lang.Object
    {
        protected AsyncTask() { }
        protected AsyncTask(IntPtr handle, JniHandleOwnership transfer) { }

        public bool IsCancelled { get; private set; }

        protected virtual Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
        {
            RunInBackground();
            return null;
        }

        protected abstract TResult RunInBackground(params TParams[] @params);
        protected virtual void OnPostExecute(TResult result) { }
        protected virtual void OnProgressUpdate(params TProgress[] values) { }
        protected void PublishProgress(params TProgress[] values) => Phone.Post(() => OnProgressUpdate(values));
    }
}

namespace Android.Provider
{
    public static class MediaStore { }
}

namespace Android.Runtime
{
    public class GeneratedEnumAttribute : Attribute { }

    public enum JniHandleOwnership { DoNotTransfer = 0 }
}

namespace Android.Support.V4.App
{
    public static class ActivityCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Phone.Print($"[permission] {string.Join(", ", permissions)}: allow? (y/n)");
            Phone.Prompt = allow =>
            {
                Phone.Prompt = null;
                if (allow)
                {
                    File.AppendAllLines(Phone.PermissionsFile, permissions);
                }
                Phone.Post(() => activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => allow ? Permission.Granted : Permission.Denied).ToArray()));
            };
            if (Phone.Answer is bool answer)
            {
                Phone.Prompt(answer);
            }
        }
    }
}

namespace Android.Support.V4.Content
{
    public static class ContextCompat
    {
        public static int CheckSelfPermission(Context context, string permission) => (int)(Phone.Granted(permission) ? Permission.Granted : Permission.Denied);
    }

    public static class FileProvider
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) => Android.Net.Uri.Parse($"content://{authority}{file.AbsolutePath}");
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static void Debug(string tag, string msg) => Console.WriteLine($"D/{tag}: {msg}");
    }
}

namespace Android.Views
{
    public class View : Java.Lang.Object { }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast : Java.Lang.Object
    {
        readonly string text;

        Toast(string text) => this.text = text;

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public void Show() => Phone.Print("[toast] " + text);
    }
}

namespace Android.Webkit
{
    public class JavascriptInterfaceAttribute : Attribute { }

    public interface IValueCallback { }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url) { }
    }

    public class WebView : Java.Lang.Object
    {
        public readonly Dictionary<string, Java.Lang.Object> Interfaces = new Dictionary<string, Java.Lang.Object>();
        WebViewClient client;
        Engine engine;
        string html;

        public WebView(Context context) { }

        public string Url { get; private set; }

        public void SetWebViewClient(WebViewClient client) => this.client = client;

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => Interfaces[interfaceName] = obj;

        public void RemoveJavascriptInterface(string name)
        {
            Interfaces.Remove(name);
            engine?.Global.Delete(name);
        }

        public void LoadUrl(string url)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Assets", url.Replace("file:///android_asset/", ""));
            Url = url;
            html = File.Exists(file) ? File.ReadAllText(file) : "<html><head><title>Webpage not available</title></head><body>net::ERR_FILE_NOT_FOUND</body></html>";
            engine = new Engine();
            foreach (var i in Interfaces)
            {
                engine.SetValue(i.Key, Bridge(i.Value));
            }
            Phone.Web = this;
            Phone.Post(() =>
            {
                client?.OnPageFinished(this, url);
                Phone.Print($"[page] {url}: {Regex.Match(html, "<title>(.*?)</title>").Groups[1].Value}");
            });
        }

        JsObject Bridge(object target)
        {
            var bridge = new JsObject(engine);
            foreach (var m in target.GetType().GetMethods().Where(m => m.IsDefined(typeof(JavascriptInterfaceAttribute))))
            {
                var types = m.GetParameters().Select(p => p.ParameterType).Append(m.ReturnType).ToArray();
                bridge.Set(m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name ?? m.Name, JsValue.FromObject(engine, m.CreateDelegate(Expression.GetDelegateType(types), target)));
            }
            return bridge;
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback) => engine.Execute(Regex.Replace(script, "^javascript:", ""));

        /// <summary>Taps the page's element whose text is <paramref name="text"/>: runs its onclick.</summary>
        public bool Tap(string text)
        {
            var element = Regex.Match(html, $"onclick=\"([^\"]*)\"[^>]*>\\s*{Regex.Escape(text)}\\s*<");
            if (element.Success)
            {
                engine.Execute(element.Groups[1].Value);
            }
            return element.Success;
        }
    }
}

namespace Java.Interop
{
    public class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) => Name = name;

        public string Name { get; }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) => AbsolutePath = Path.GetFullPath(pathname);

        public string AbsolutePath { get; }
        public bool IsDirectory => Directory.Exists(AbsolutePath);
        public bool IsFile => System.IO.File.Exists(AbsolutePath);

        public File[] ListFiles() => IsDirectory ? Directory.GetFileSystemEntries(AbsolutePath).Select(p => new File(p)).ToArray() : null;
    }
}

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing) { }
    }

    public class Integer : Object
    {
        readonly int value;

        public Integer(int value) => this.value = value;

        public static implicit operator Integer(int value) => new Integer(value);
        public static explicit operator int(Integer value) => value.value;
    }
}

namespace Java.Net
{
    public class URL : Java.Lang.Object
    {
        readonly string spec;

        public URL(string spec) => this.spec = spec;

        public HttpURLConnection OpenConnection() => new HttpURLConnection(spec);
    }

    public class HttpURLConnection : Java.Lang.Object
    {
        readonly string url;
        HttpResponseMessage response;

        internal HttpURLConnection(string url) => this.url = url;

        public int ContentLength => (int)(response.Content.Headers.ContentLength ?? -1);
        public Stream InputStream => response.Content.ReadAsStream();

        public void Connect() => response = new HttpClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result;
    }
}
