using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Android.Content.PM;
using AndroidStandIn;
using BVDeviceMonitor;
using BVDeviceMonitor.Droid;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppTests
{
    const string Apk = "download/app/com.example.devicemonitor.apk";
    const string UpdateDialog = "[dialog] 软件更新: 检测到新版本,是否更新? [更新] [取消]";
    const string CompletionDialog = "[dialog] 软件更新: 更新包下载完成,请自行安装,点击确定后当前程序将自动退出。 [确定]";

    /// <summary>The update server: answers the paths it holds, 404 for the rest; HttpHelper.strApiUrl points at it.</summary>
    sealed class UpdateServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public UpdateServer(string version, params (string Path, string Body)[] files)
        {
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            HttpHelper.strApiUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            var routes = files.Append(("api/GetApk", $"{{\"version\": \"{version}\", \"url\": \"{HttpHelper.strApiUrl}{Apk}\"}}")).ToDictionary(f => "/" + f.Item1, f => f.Item2);
            listener.Prefixes.Add(HttpHelper.strApiUrl);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        if (routes.TryGetValue(context.Request.Url.AbsolutePath, out string body))
                        {
                            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        context.Response.Close();
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();
    }

    static string Launch(bool? allowStorage, string data = null)
    {
        Phone.Answer = allowStorage;
        data ??= Directory.CreateTempSubdirectory("phone").FullName;
        Phone.Launch(data);
        return data;
    }

    static void See(string line) => Assert.True(Phone.RunUntil(() => Phone.Screen.Contains(line)), "not shown: " + line);

    static void SeeNoDialog() => Assert.False(Phone.RunUntil(() => Phone.Dialog != null, 2), "a dialog showed");

    static HybridWebViewRenderer Renderer => (HybridWebViewRenderer)((FormsAppCompatActivity)Phone.Activity).Renderer;

    [Fact]
    public void Start_ShowsThePageThroughTheHybridWebViewRenderer()
    {
        Launch(null);
        See("[page] file:///android_asset/index.html: 设备监控");
        Assert.IsType<MainActivity>(Phone.Activity);
        Assert.Equal(ScreenOrientation.Portrait, Phone.Activity.RequestedOrientation);
        Assert.Equal("index.html", Assert.IsType<HybridWebView>(Renderer.Element).Uri);
        Assert.IsType<JSBridge>(Renderer.Control.Interfaces["JS2CS"]);
        Assert.Equal("file:///android_asset/index.html", Renderer.Control.Url);
    }

    [Fact]
    public void StoragePermission_GatesTheUpdateCheck()
    {
        using var server = new UpdateServer("v1.1");
        string data = Launch(true);
        See(UpdateDialog);

        Launch(false);
        See("[toast] 权限获取失败,文件无法下载.");
        SeeNoDialog();

        Launch(null, data);
        See(UpdateDialog);
        Assert.DoesNotContain(Phone.Screen, l => l.StartsWith("[permission]"));

        Phone.Sdk = 23;
        try
        {
            Launch(false);
            See("[toast] 权限获取失败,文件无法下载.");

            Phone.Sdk = 22;
            Launch(null);
            See(UpdateDialog);
            Assert.DoesNotContain(Phone.Screen, l => l.StartsWith("[permission]"));
        }
        finally
        {
            Phone.Sdk = 28;
        }
    }

    [Fact]
    public void UpdateCheck_OffersNothingForTheSameVersionOrNoServer()
    {
        using (new UpdateServer("v1.0"))
        {
            Launch(true);
            SeeNoDialog();
        }
        Launch(true);
        SeeNoDialog();
    }

    [Fact]
    public void Update_DownloadsTheApkThenShowsTheCompletionDialog()
    {
        using var server = new UpdateServer("v1.1", (Apk, "apk bytes"));
        Launch(true);
        See(UpdateDialog);
        Assert.True(Phone.Click("更新"));
        See("[toast] 更新安装包已在后台运行");
        See(CompletionDialog);
        string apk = Path.Combine(Phone.Activity.GetExternalFilesDir("Download").AbsolutePath, "com.example.devicemonitor.apk");
        Assert.Equal("apk bytes", File.ReadAllText(apk));

        // DownLoadTask downloads the url that it is given, into the same folder, and makes no folder of its own
        File.Delete(apk);
        new DownLoadTask("app", HttpHelper.strApiUrl + Apk, Phone.Activity).DownloadUpdateFile();
        Assert.True(Phone.RunUntil(() => Phone.Screen.Count(l => l == CompletionDialog) == 2));
        Assert.Equal("apk bytes", File.ReadAllText(apk));
        Assert.False(Directory.Exists("Download"));
    }

    [Fact]
    public void Update_ToastsWhenTheServerHasNoApk()
    {
        using var server = new UpdateServer("v1.1");
        Launch(true);
        See(UpdateDialog);
        Phone.Click("更新");
        See("[toast] 下载失败");
        Assert.Null(Phone.Dialog);

        new DownLoadTask("app", "ftp://127.0.0.1/app.apk", Phone.Activity).DownloadUpdateFile();
        See("[toast] Can only download HTTP/HTTPS URIs: ftp://127.0.0.1/app.apk");
    }

    [Fact]
    public void PageButtons_ReachJSBridgeUntilTheActivityIsDestroyed()
    {
        Launch(false);
        See("[page] file:///android_asset/index.html: 设备监控");
        var actions = new List<string>();
        ((HybridWebView)Renderer.Element).RegisterAction(actions.Add);

        Assert.True(Phone.Web.Tap("横屏"));
        Assert.Equal(ScreenOrientation.Landscape, Phone.Activity.RequestedOrientation);
        Assert.True(Phone.Web.Tap("竖屏"));
        Assert.Equal(ScreenOrientation.Portrait, Phone.Activity.RequestedOrientation);

        string cache = Phone.Activity.CacheDir.AbsolutePath, externalCache = Phone.Activity.ExternalCacheDir.AbsolutePath;
        Directory.CreateDirectory(Path.Combine(cache, "sub"));
        File.WriteAllText(Path.Combine(cache, "sub", "a"), "a");
        File.WriteAllText(Path.Combine(externalCache, "b"), "b");
        Assert.True(Phone.Web.Tap("清除缓存"));
        Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories).Concat(Directory.GetFiles(externalCache, "*", SearchOption.AllDirectories)));
        Assert.Equal(new[] { "Landscape", "Portrait", "ClearCache" }, actions);

        Phone.Back();
        Phone.Web.Tap("横屏");
        Assert.Equal(3, actions.Count);
    }
}
