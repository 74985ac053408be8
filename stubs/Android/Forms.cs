// Stand-in for Xamarin.Forms' Android platform and Plugin.CurrentActivity, not the real libraries:
// only the members that src/ calls, run on the stand-in phone (Phone.cs) over the real Xamarin.Forms core.
using System;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Webkit;
using AndroidStandIn;
using Xamarin.Forms.Internals;
using AWebView = Android.Webkit.WebView;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = DispatchProxy.Create<IPlatformServices, AndroidServices>();
            DependencyService.RegisterSingleton(DispatchProxy.Create<ISystemResourcesProvider, AndroidServices>());
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    /// <summary>What Forms asks of the platform; members nothing calls throw NotSupportedException.</summary>
    public class AndroidServices : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            switch (targetMethod.Name)
            {
                case "get_IsInvokeRequired":
                    return Thread.CurrentThread != Phone.MainThread;
                case "BeginInvokeOnMainThread":
                    Phone.Post((Action)args[0]);
                    return null;
                case "GetAssemblies":
                    return AppDomain.CurrentDomain.GetAssemblies();
                case "get_RuntimePlatform":
                    return Device.Android;
                case "get_RequestedTheme":
                    return OSAppTheme.Unspecified;
                case "GetSystemResources":
                    return new ResourceDictionary();
                default:
                    throw new NotSupportedException(targetMethod.Name);
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class FormsAppCompatActivity : Activity
    {
        public WebViewRenderer Renderer { get; private set; }

        protected void LoadApplication(Application application)
        {
            var content = ((ContentPage)application.MainPage).Content;
            Renderer = Registrar.Registered.GetHandlerForObject<WebViewRenderer>(content, this);
            Renderer.SetElement((WebView)content);
        }

        protected internal override void OnDestroy() => Renderer?.Dispose();
    }

    public class WebViewRenderer : Java.Lang.Object, IRegisterable
    {
        readonly Context context;

        public WebViewRenderer(Context context) => this.context = context;

        public AWebView Control { get; private set; }
        public WebView Element { get; private set; }

        public void SetElement(WebView element)
        {
            var oldElement = Element;
            Element = element;
            Control ??= new AWebView(context);
            OnElementChanged(new ElementChangedEventArgs<WebView>(oldElement, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<WebView> e) { }
    }

    public class FormsWebViewClient : WebViewClient
    {
        public FormsWebViewClient(WebViewRenderer renderer) { }
    }
}

namespace Plugin.CurrentActivity
{
    public class CrossCurrentActivity
    {
        public static CrossCurrentActivity Current { get; } = new CrossCurrentActivity();

        public Activity Activity { get; private set; }

        public void Init(Activity activity, Bundle bundle) => Activity = activity;
    }
}
