/*
 * Starts the Xamarin.Forms app in a portrait activity and triggers the update check once storage
 * access is available. OnCreate initialises Forms and the current-activity plugin before loading
 * the app, so JSBridge can find the activity. GetPermissions returns true only when it had to ask
 * for storage permission. In that case the update check waits for OnRequestPermissionsResult with
 * request code 1; otherwise it starts at once.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.IO;
using Plugin.CurrentActivity;
using static Android.Provider.MediaStore;

namespace BVDeviceMonitor.Droid
{
    /// <summary>
    /// Orientation and screen-size changes are handled in place instead of recreating the activity,
    /// so switching orientation from script keeps the loaded page.
    /// </summary>
    [Activity(Label = "设备监控", Icon = "@drawable/runlogo", Theme = "@style/MainTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            RequestedOrientation = Android.Content.PM.ScreenOrientation.Portrait;
            //记得将android:configChanges="orientation|keyboardHidden|screenSize值添加到Application节点里面


            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            // Must run before anything reads CrossCurrentActivity.Current.Activity, such as the
            // JSBridge constructors.
            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            LoadApplication(new App());
            if (!GetPermissions())
            {
                //如果已经获得读写权限，则强制升级
                //强制升级
                AutoUpdate update = new AutoUpdate(this);
                // CheckVersion runs on a pool thread, keeping the version lookup off the UI
                // thread.
                System.Threading.ThreadPool.QueueUserWorkItem(o => update.CheckVersion());
            }
        }

        /// <summary>
        /// 获得权限
        /// </summary>
        /// <returns></returns>
        private bool GetPermissions()
        {
            bool exec = false;
            // Below API 23 permissions are granted at install, so no request is made and false is
            // returned.
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                if (Android.Support.V4.Content.ContextCompat.CheckSelfPermission(this,
                    Android.Manifest.Permission.WriteExternalStorage)
                                  != (int)Android.Content.PM.Permission.Granted)
                {
                    // Tells the caller to defer the update check until the permission result
                    // arrives.
                    exec = true;
                    //先判断有没有权限 ，没有就在这里进行权限的申请
                    Android.Support.V4.App.ActivityCompat.RequestPermissions(this, new String[] { Android.Manifest.Permission.ReadExternalStorage , Android.Manifest.Permission.WriteExternalStorage}, 1);
                }
            }
            return exec;
        }
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == 1)
            {
                // Only the first result, for read storage, is checked because it was listed first
                // in the request.
                if (grantResults.Length > 0 && grantResults[0] == Permission.Granted)
                {
                    //强制升级
                    AutoUpdate update = new AutoUpdate(this);
                    System.Threading.ThreadPool.QueueUserWorkItem(o => update.CheckVersion());
                }
                else
                {
                    //申请失败，在这里可以提醒用户为什么必须给权限，友情提醒
                    Toast.MakeText(this, "权限获取失败,文件无法下载.", ToastLength.Short).Show();
                }
            }
            else
            {
                //其他的权限回调
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
        }
    }
}
