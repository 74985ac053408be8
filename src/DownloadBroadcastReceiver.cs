/*
 * Reacts to the system's download-complete broadcast for one DownloadManager id. It queries that
 * download's record. When a local URI exists, it shows a dialog whose button clears the cache and
 * exits the process so the user can install the package; an empty URI is reported as a failure.
 * The receiver unregisters itself once its id has been handled.
 */
using Android.App;
using Android.Content;
using Android.Database;

namespace BVDeviceMonitor.Droid
{
    /// <summary>
    /// 下载完成监听
    /// </summary>
    public class DownloadBroadcastReceiver : BroadcastReceiver
    {
        /// <summary>
        /// Id returned by Enqueue; broadcasts for other downloads are ignored.
        /// </summary>
        private long downloadId;
        public DownloadBroadcastReceiver(long downloadId)
        {            
           this.downloadId = downloadId;
        }

        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == DownloadManager.ActionDownloadComplete)
            {
                DownloadManager downloadManager = (DownloadManager)context.GetSystemService(Context.DownloadService);
                // Falls back to -1 when the intent carries no id extra.
                long downloadId = intent.GetLongExtra(DownloadManager.ExtraDownloadId, -1);
                if (downloadId == this.downloadId)
                {
                    ICursor cursor = null;
                    try
                    {
                        var query = new DownloadManager.Query();
                        query.SetFilterById(downloadId);
                        cursor = downloadManager.InvokeQuery(query);
                        if (cursor.MoveToFirst())
                        {
                            // An empty local URI means no file was stored, so the download is
                            // reported as failed.
                            if (string.IsNullOrEmpty(cursor.GetString(cursor.GetColumnIndex(DownloadManager.ColumnLocalUri))))
                            {
                                //请检查是否获取SD卡写入权限
                                Android.Widget.Toast.MakeText(context, "下载失败", Android.Widget.ToastLength.Short).Show();
                            }
                            else
                            {
                                AlertDialog.Builder updateAlert = new AlertDialog.Builder(context);
                                updateAlert.SetTitle("软件更新");
                                updateAlert.SetIcon(17301599);
                                updateAlert.SetMessage("更新包下载完成,请自行安装,点击确定后当前程序将自动退出。");
                                updateAlert.SetNegativeButton("确定", (a, b) =>
                                {
                                    //清缓存
                                    new JSBridge().ClearCache();
                                    // Ends the process right after the caches are cleared.
                                    System.Environment.Exit(0);
                                }
                                );
                                updateAlert.Show();

                            }
                        }

                        if (cursor != null)
                        {
                            cursor.Close();

                        }
                    }
                    catch (System.Exception e)
                    {
                        Android.Widget.Toast.MakeText(context, e.Message, Android.Widget.ToastLength.Long).Show();
                    }
                    // Runs after success, failure or a caught exception, so this instance handles
                    // its id once.
                    context.UnregisterReceiver(this);
                }

            }
        }
    }
}
