using System;
using Xamarin.Forms;

namespace BVDeviceMonitor
{
    /// <summary>
    /// 显示本地页面并接收页面脚本数据的WebView
    /// </summary>
    public class HybridWebView : WebView
    {
        Action<string> action;

        public static readonly BindableProperty UriProperty = BindableProperty.Create(nameof(Uri), typeof(string), typeof(HybridWebView), default(string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        public void RegisterAction(Action<string> callback)
        {
            action = callback;
        }

        public void Cleanup()
        {
            action = null;
        }

        public void InvokeAction(string data)
        {
            action?.Invoke(data);
        }
    }
}
