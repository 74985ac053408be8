/*
 * Checks whether a newer build is published and, if the user agrees, hands the package download to
 * the system DownloadManager. CheckVersion compares the installed version name with the "version"
 * field of the JSON that GetApk returns. It then posts a dialog to the UI thread, and the update
 * button calls DownloadUpdateFile with the "url" field. DownloadUpdateFile clears any old copy,
 * enqueues the request and registers a DownloadBroadcastReceiver bound to the returned download
 * id. Loadtask_Done passes a saved file to InstallApk, which picks a FileProvider content URI or a
 * plain file URI by API level.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System;
using System.IO;
using Android.Content;
using Android.Support.V4.Content;
using Android.Net;
using System.Json;
using Android.Support.V4.App;
using Android.Database;

namespace BVDeviceMonitor.Droid
{
    public partial class AutoUpdate
    {
        //更新器
        private Activity _context;
        /// <summary>
        /// The activity supplies package info, dialogs, toasts, storage paths and receiver
        /// registration for every method here.
        /// </summary>
        public AutoUpdate(Activity context)
        {
            this._context = context;
        }
        public string GetVersionName()
        {
            // Reads the installed versionName of this package; flags 0 asks for no extra package
            // details.
            return _context.PackageManager.GetPackageInfo(_context.PackageName, 0).VersionName;
        }

        public void CheckVersion()
        {
            string curverName = GetVersionName();
            JsonObject jsonValue = GetApk();
            // A null result from GetApk yields an empty name, which the check below treats as
            // nothing to update; ToString on a JSON string value keeps its quotes, hence the
            // Replace that strips them.
            string newVerName = jsonValue == null ? "" : jsonValue["version"].ToString();
            newVerName = newVerName.Replace("\"", "");
            // Any difference prompts, not only a higher version: installed "1.2" against published
            // "v1.3" compares "1.2" with "1.3" and shows the dialog, while "v1.2" becomes "1.2"
            // and does not. Every 'v' is removed, not only a leading one.
            if (newVerName != "" && curverName != newVerName.Replace("v", ""))
            {
                //检测到新版本,弹出更新对话框
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    // MainActivity runs CheckVersion on a thread-pool thread, so the dialog has to
                    // be built inside this main-thread callback.
                    AlertDialog.Builder updateAlert = new AlertDialog.Builder(_context);
                    updateAlert.SetTitle("软件更新");
                    updateAlert.SetIcon(17301599);
                    updateAlert.SetMessage("检测到新版本,是否更新?");
                    updateAlert.SetNeutralButton("更新", (a, b) =>
                    {

                        // The URL comes from the same JSON captured when the check ran, with its
                        // quotes stripped.
                        DownloadUpdateFile(jsonValue["url"].ToString().Replace("\"", ""));
                        Android.Widget.Toast.MakeText(_context, "更新安装包已在后台运行", ToastLength.Long).Show();
                    }
                   );
                    updateAlert.SetNegativeButton("取消", (a, b) =>
                   {
                   }
                   );
                    updateAlert.Show();
                });

            }
        }
        /// <summary>
        /// 下载更新apk
        /// </summary>
        public void DownloadUpdateFile(string apkAddress)
        {
            try
            {
                // The last path segment of the URL becomes the file name and the notification
                // title.
                string fileName = Path.GetFileName(apkAddress);

                var request = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(apkAddress));
                string filePath = "";
                bool isSdCardWritable = true;
                // With external storage mounted, the file goes to the app's external Downloads
                // folder, and an older copy with the same name is removed first.
                if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
                {
                    filePath = Android.OS.Environment.DirectoryDownloads;
                    string ExternalFilesPath = _context.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
                    if (!Directory.Exists(ExternalFilesPath))
                    {
                        Directory.CreateDirectory(ExternalFilesPath);
                    }
                    ExternalFilesPath = Path.Combine(ExternalFilesPath, fileName);
                    if (File.Exists(ExternalFilesPath))
                    {
                        File.Delete(ExternalFilesPath);
                    }
                }
                else
                {
                    isSdCardWritable = false;
                    // Otherwise a Download folder under the personal folder is created and used.
                    filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "/Download/";
                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }
                }

                if (!isSdCardWritable)
                {
                    var destinationUri = Path.Combine("file://" + filePath, _context.PackageName + ".apk");
                    request.SetDestinationUri(Android.Net.Uri.Parse(destinationUri));
                }
                else
                {
                    // filePath here is the relative name DirectoryDownloads, so this resolves to
                    // the same folder cleaned above.
                    request.SetDestinationInExternalFilesDir(_context, filePath, fileName);
                }



                // The notification stays visible while downloading and after completion.
                request.SetNotificationVisibility(Android.App.DownloadVisibility.VisibleNotifyCompleted);
                request.SetMimeType("application/vnd.android.package-archive");
                request.SetTitle(fileName);

                request.SetDescription("安装更新");
                request.SetVisibleInDownloadsUi(true);
                request.AllowScanningByMediaScanner();
                // On a roaming connection the download waits instead of running.
                request.SetAllowedOverRoaming(false);
                var downloadManager = (DownloadManager)_context.GetSystemService(Context.DownloadService);
                // Enqueue returns at once; the id is the only link to the finished download.
                long downloadId = downloadManager.Enqueue(request);


                //注册下载完成广播监听器
                IntentFilter intentFilter = new IntentFilter(DownloadManager.ActionDownloadComplete);
                DownloadBroadcastReceiver broadcastReceiver = new DownloadBroadcastReceiver(downloadId);
                // The receiver unregisters itself after handling this id, and each call here
                // registers a new one.
                _context.RegisterReceiver(broadcastReceiver, intentFilter);
            }
            catch (Exception e)
            {
                // A failure in path setup or enqueueing is shown as a toast instead of propagating
                // into the dialog handler.
                Android.Widget.Toast.MakeText(_context, e.Message, Android.Widget.ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// Matches the Done event of DownLoadTask: true installs the saved file, and false is
        /// reported as a missing write permission.
        /// </summary>
        private void Loadtask_Done(bool bRet, string path)
        {
            if (bRet)
            {
                InstallApk(path);
                //安装应用
            }
            else
            {
                Android.Widget.Toast.MakeText(_context, "没有写入权限,请到设置-应用权限中将读写权限设为允许。", ToastLength.Long).Show();
            }
        }

        /// <summary>
        /// 安装Apk,兼容7.0
        /// </summary>
        /// <param name="filePath"></param>
        private void InstallApk(string filePath)
        {
            Java.IO.File file = new Java.IO.File(filePath);
            if ((int)Android.OS.Build.VERSION.SdkInt > 23)
            {
                Android.Net.Uri apkUri = FileProvider.GetUriForFile(_context, _context.PackageName + ".provider", file);
                Intent install = new Intent(Android.Content.Intent.ActionInstallPackage);

                install.SetDataAndType(apkUri, "application/vnd.android.package-archive");
                install.AddFlags(ActivityFlags.NewTask);
                // Lets the installer read the content URI.
                install.SetFlags(ActivityFlags.GrantReadUriPermission);
                _context.StartActivity(install);
            }
            else
            {
                // On API 23 and below a plain file URI goes to a view intent.
                Android.Net.Uri uri = Android.Net.Uri.FromFile(file);
                Intent intent = new Intent(Intent.ActionView);
                intent.SetDataAndType(uri, "application/vnd.android.package-archive");
                intent.AddFlags(ActivityFlags.NewTask);
                _context.StartActivity(intent);
            }
        }
    }
}
