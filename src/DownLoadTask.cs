/*
 * Downloads an APK either through the system DownloadManager or by streaming it over HTTP inside
 * an AsyncTask. When the task executes, RunInBackground calls DownLoadFile on a worker thread.
 * DownLoadFile deletes earlier copies, writes the response to "<folder>/<fileName>.apk" and
 * publishes percentage progress. OnProgressUpdate forwards that, along with the shared Percent,
 * CurrentLength and MaxLength fields, to OnUpdateProgress, and OnPostExecute raises Done with the
 * result and the save path. DownloadUpdateFile is a separate path that enqueues the URL and leaves
 * completion to DownloadBroadcastReceiver.
 */
using Android.OS;
using Android.Util;
using System;
using System.IO;

namespace BVDeviceMonitor.Droid
{
    /// <summary>
    /// 下载文件异步类【返回值bool，path为保存的地址】
    /// </summary>
    public class DownLoadTask : AsyncTask<string, Java.Lang.Integer, bool>
    {

        /// <summary>
        /// Source address given to the constructor and used by both download paths.
        /// </summary>
        string url = "";
        /// <summary>
        /// Base name of the saved file, with .apk appended, and the filter for deleting old copies.
        /// </summary>
        string fileName;
        /// <summary>
        /// Full path of the saved file. It is set before connecting and passed to Done even when
        /// the download fails, and it stays empty if the failure comes earlier.
        /// </summary>
        string mSavePath = "";
        int progress;    // 当前下载进度
        /// <summary>
        /// Copy of the Content-Length, which is -1 when the server sends none.
        /// </summary>
        long MaxLength;  // 读取文件的总大小  
        long CurrentLength;//当前读取到的长度
        /// <summary>
        /// Stored as a fraction from 0 to 1: 512 of 2048 bytes gives 0.25 and progress 25.
        /// </summary>
        decimal Percent;//当前进度百分比
        public int updateTotalSize = 0;
        Android.Content.Context context;
        // 定义下载任务完成的委托  
        public event Action<bool, string> Done;

        /// <summary>
        /// Arguments are whole percent, fraction, bytes read and total bytes.
        /// </summary>
        public event Action<int, decimal, long, long> OnUpdateProgress;
        /// <summary>
        /// 下载文件【自定义文件名称】
        /// </summary>
        public DownLoadTask(string fileName, string url, Android.Content.Context context)
        {
            if (!IsCancelled)
            {
                this.fileName = fileName;
                this.url = url;
                this.context = context;

            }
        }
        /// <summary>
        /// Constructor used by the Java binding layer when it wraps an existing Java object.
        /// </summary>
        public DownLoadTask(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
        /// <summary>
        /// 下载更新apk
        /// </summary>
        public void DownloadUpdateFile()
        {
            try
            {
                // 获取地址和文件名
                string address = this.url;
                // This path names the file after the URL's last segment, not after the fileName
                // field.
                string fileName = Path.GetFileName(address);

                var request = new Android.App.DownloadManager.Request(Android.Net.Uri.Parse(address));
                //指定下载路径和下载文件名

                string filePath = "";
                if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
                {
                    // Relative Downloads folder name, resolved under the app's external files dir
                    // below.
                    filePath = Android.OS.Environment.DirectoryDownloads;
                }
                else
                {

                    filePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "/Download/";
                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }
                }

                // Both branches pass filePath to SetDestinationInExternalFilesDir as the folder
                // name.
                request.SetDestinationInExternalFilesDir(context, filePath, fileName);
                //设置下载中通知栏提示的介绍
                request.SetNotificationVisibility(Android.App.DownloadVisibility.VisibleNotifyCompleted);
                request.SetMimeType("application/vnd.android.package-archive");
                request.SetTitle(fileName);


                request.SetDescription("软件更新");
                request.SetVisibleInDownloadsUi(true);
                request.AllowScanningByMediaScanner();
                request.SetAllowedOverRoaming(false);
                var downloadManager = (Android.App.DownloadManager)context.GetSystemService(Android.Content.Context.DownloadService);
                long downloadId = downloadManager.Enqueue(request);


                //注册下载完成广播监听器
                Android.Content.IntentFilter intentFilter = new Android.Content.IntentFilter(Android.App.DownloadManager.ActionDownloadComplete);
                DownloadBroadcastReceiver broadcastReceiver = new DownloadBroadcastReceiver(downloadId);
                // As in AutoUpdate, the receiver reacts only to this id and unregisters itself
                // afterwards.
                context.RegisterReceiver(broadcastReceiver, intentFilter);

            }
            catch (Exception e)
            {
                Android.Widget.Toast.MakeText(context, e.Message, Android.Widget.ToastLength.Long).Show();
            }
        }
        /// <summary>
        /// 下载文件到本地【保存路径记录在mSavePath】
        /// </summary>
        public bool DownLoadFile()
        {
            //创建经过处理的URL的实例  
            // path就是在手机上下载后所保存的路径名  

            string path = "";
            if (Android.OS.Environment.ExternalStorageState.Equals(Android.OS.Environment.MediaMounted))
            {

                // The app-specific external Downloads folder is used when storage is mounted;
                // otherwise a Download folder under the personal folder is used. Either one is
                // created if absent.
                path = context.GetExternalFilesDir(Android.OS.Environment.DirectoryDownloads).AbsolutePath;
            }
            else
            {

                path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "/Download/";

            }
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            Java.Net.URL url = new Java.Net.URL(this.url);
            // Removes matching old files before the new copy is written.
            ReadAndDeleteApk(path);
            // Path "/a/Download" with fileName "app" gives "/a/Download/app.apk".
            this.mSavePath = string.Format("{0}/{1}.apk", path, fileName);

            Java.Net.HttpURLConnection conn = (Java.Net.HttpURLConnection)url.OpenConnection();//创建连接  
            conn.Connect();//连接到请求的服务  
            // A length of -1 or 0 keeps the computed percentage at 0.
            updateTotalSize = conn.ContentLength;//获取文件的字节大小  
            MaxLength = updateTotalSize;
            int downLoadFileSize = 0;
            Stream stream = conn.InputStream;//获取一个输入流  
            int length = 1024;//每次读取1024个字节  
            byte[] buffer = new byte[length];//用来存储每次读取到的字节  
            using (FileStream fs = new FileStream(mSavePath, FileMode.Create))
            {
                int readCount = 0;//记录每次读取到的字节  
                // Cancellation is checked before each read, so a cancelled task stops after the
                // current chunk of up to 1024 bytes; a Read returning 0 marks the end of the
                // stream.
                while (!IsCancelled && (readCount = stream.Read(buffer, 0, length)) != 0)
                {
                    fs.Write(buffer, 0, readCount);//在指定位置，取指定大小的文件到内部数组中  
                    downLoadFileSize += readCount;
                    CurrentLength = downLoadFileSize;
                    // Guarded against a zero or unknown length: 3072 of 4096 bytes gives 0.75 and
                    // progress 75.
                    Percent = updateTotalSize > 0 ? (decimal)downLoadFileSize / updateTotalSize : 0;
                    this.progress = (int)(Percent * 100);
                    // Each chunk publishes progress, which is delivered later on the UI thread to
                    // OnProgressUpdate.
                    PublishProgress(progress);
                }
            }

            stream.Close();//关闭连接  

            // Returns true whenever the loop ends without an exception, including after
            // cancellation.
            return true;

        }

        /// <summary>
        /// The Java entry point reaches the generic RunInBackground override through the base
        /// implementation, and a cancelled task returns null instead.
        /// </summary>
        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] @params)
        {
            if (!IsCancelled)
            {
                return base.DoInBackground(@params);
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// 线程任务开启
        /// </summary>
        /// <param name="params"></param>
        /// <returns></returns>
        protected override bool RunInBackground(params string[] @params)
        {
            // Exceptions from connecting, reading or writing are logged and become false, which
            // Done reports.
            bool bRet = false;
            if (!IsCancelled)
            {
                try
                {
                    bRet = DownLoadFile();
                }
                catch (Exception ex)
                {
                    Log.Debug("load", ex.Message);
                }
            }
            return bRet;
        }
        // 在后台任务执行完之后被调用，对UI的更新有用  

        protected override void OnPostExecute(bool aBoolean)
        {
            // Runs on the UI thread and hands the result and mSavePath to subscribers.
            if (Done != null)
            {
                Done(aBoolean, mSavePath);
            }
        }
        // 用于更新进度条信息  

        protected override void OnProgressUpdate(params Java.Lang.Integer[] values)
        {
            base.OnProgressUpdate(values);
            if (values != null && values.Length > 0)
            {

                // Only the first published value is used. The shared fields are read as they stand
                // when the callback runs, which may be after more chunks were read.
                int val1 = (int)values[0];
                if (OnUpdateProgress != null)
                    OnUpdateProgress(val1, Percent, CurrentLength, MaxLength);
            }
        }
        /// <summary>
        /// Matches by substring, so fileName "app" also deletes "myapp.apk"; subfolders are not
        /// searched.
        /// </summary>
        private void ReadAndDeleteApk(string path)
        {

            DirectoryInfo dir = new DirectoryInfo(path);
            FileInfo[] files = dir.GetFiles(); //获取目录下（不包含子目录）的文件
            foreach (FileInfo f in files)
            {
                if (f.Name.Contains(this.fileName))
                {
                    f.Delete();
                }
            }
        }
    }
}
